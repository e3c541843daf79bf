namespace HouseClient
{
    /// <summary>
    /// Text helpers for reading scraped pages.
    /// </summary>
    public static class CrawlHelper
    {
        /// <summary>
        /// The text between the first start and the next end after it.
        /// </summary>
        public static bool TrySubString(string s, string start, string end, out string result)
        {
            return TrySubString(s, start, end, false, out result);
        }

        /// <summary>
        /// The text between the first start and the last end after it.
        /// </summary>
        public static bool TrySubString2(string s, string start, string end, out string result)
        {
            return TrySubString(s, start, end, true, out result);
        }

        static bool TrySubString(string s, string start, string end, bool lastEnd, out string result)
        {
            result = null;
            int from = string.IsNullOrEmpty(s) ? -1 : s.IndexOf(start);
            if (from < 0)
            {
                return false;
            }
            from += start.Length;
            int to = lastEnd ? s.LastIndexOf(end) : s.IndexOf(end, from);
            if (to < from)
            {
                return false;
            }
            result = s.Substring(from, to - from);
            return true;
        }

        /// <summary>
        /// Loose name match: both given and one holds the other, so 西湖 matches 西湖区.
        /// </summary>
        public static bool ContainsString(string a, string b)
        {
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b))
            {
                return false;
            }
            a = a.Trim();
            b = b.Trim();
            return a.Contains(b) || b.Contains(a);
        }

        /// <summary>
        /// At most the first length characters of s.
        /// </summary>
        public static string SubString(string s, int length)
        {
            if (string.IsNullOrEmpty(s) || s.Length <= length)
            {
                return s ?? string.Empty;
            }
            return s.Substring(0, length);
        }
    }
}
