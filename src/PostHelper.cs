using System.Net;
using System.Net.Http;
using System.Text;
using System.Web;
namespace HouseClient
{
    /// <summary>
    /// One poster's web session: every request carries its cookies, and pages and form posts use
    /// the site's encoding.
    /// </summary>
    public class PostHelper
    {
        readonly HttpClient client = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() });

        public PostHelper(Encoding encoding)
        {
            Encoding = encoding;
        }

        public Encoding Encoding { get; private set; }

        /// <summary>
        /// The page at url, or null when the request fails.
        /// </summary>
        public string DownloadString(string url, string referer)
        {
            return Send(HttpMethod.Get, url, referer, null);
        }

        /// <summary>
        /// Posts the page's fields urlencoded in encoding, or the site's when it is null; body is
        /// the reply, empty when the request fails.
        /// </summary>
        public void PostForm(string url, string referer, HousePostWebPage page, Encoding encoding, out string body)
        {
            var data = new StringBuilder();
            foreach (var kv in page.GetPostValues())
            {
                if (data.Length > 0)
                {
                    data.Append('&');
                }
                data.Append(HttpUtility.UrlEncode(kv.Key, encoding ?? Encoding)).Append('=')
                    .Append(HttpUtility.UrlEncode(kv.Value, encoding ?? Encoding));
            }
            var content = new StringContent(data.ToString(), Encoding.ASCII, "application/x-www-form-urlencoded");
            body = Send(HttpMethod.Post, url, referer, content) ?? string.Empty;
        }

        internal string Send(HttpMethod method, string url, string referer, HttpContent content)
        {
            using (var request = new HttpRequestMessage(method, url) { Content = content })
            {
                if (!string.IsNullOrEmpty(referer))
                {
                    request.Headers.Referrer = new System.Uri(referer);
                }
                try
                {
                    using (var response = client.Send(request))
                    {
                        if (!response.IsSuccessStatusCode)
                        {
                            return null;
                        }
                        return Encoding.GetString(response.Content.ReadAsByteArrayAsync().Result);
                    }
                }
                catch (HttpRequestException)
                {
                    return null;
                }
            }
        }
    }
}
