namespace HouseClient
{
    public static class HouseIdHelper
    {
        /// <summary>
        /// The text between the last start and the next end after it, as the id 123 in
        /// /html/123.html; the rest of href when no end follows.
        /// </summary>
        public static string Substring(string href, char start, char end)
        {
            string s = href.Substring(href.LastIndexOf(start) + 1);
            int to = s.IndexOf(end);
            return to < 0 ? s : s.Substring(0, to);
        }
    }
}
