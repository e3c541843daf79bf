using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text;
namespace HouseClient
{
    /// <summary>
    /// Base of every site poster: holds the session (PostHelper), the member and the listing being
    /// posted, and turns the site's callbacks into the results of Login and Post.
    /// </summary>
    public abstract class HousePostBase
    {
        /// <summary>
        /// Site posters name code-page encodings such as gb2312 before any base code runs, so the
        /// provider is registered when this library is loaded.
        /// </summary>
#pragma warning disable CA2255 // the library, not its caller, owns this registration
        [ModuleInitializer]
#pragma warning restore CA2255
        internal static void RegisterEncodings()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        bool loginSuccess;
        string loginMessage;
        HousePostStatus postStatus;

        protected HousePostBase(Encoding encoding)
        {
            PostHelper = new PostHelper(encoding);
        }

        protected PostHelper PostHelper { get; private set; }

        public SiteUser CurrentSiteUser { get; set; }

        /// <summary>
        /// Contact name and phone written into each listing.
        /// </summary>
        public string DisplayName { get; set; }

        public string MobileNo { get; set; }

        public HouseData CurrentHouseData { get; private set; }

        /// <summary>
        /// The page last loaded, sent as referer of the requests that follow it.
        /// </summary>
        protected string CurUrl { get; set; }

        protected abstract void LoginProc();

        public abstract bool CheckLogin();

        protected abstract void PostHouseData();

        /// <summary>
        /// Logs in as CurrentSiteUser; message carries the site's reason when it fails.
        /// </summary>
        public bool Login(out string message)
        {
            loginSuccess = false;
            loginMessage = null;
            LoginProc();
            message = loginMessage;
            return loginSuccess;
        }

        /// <summary>
        /// Posts one listing with the logged-in session and returns how it ended.
        /// </summary>
        public HousePostStatus Post(HouseData data)
        {
            CurrentHouseData = data;
            postStatus = null;
            PostHouseData();
            return postStatus;
        }

        protected void LoginCallback(bool success, string message)
        {
            loginSuccess = success;
            loginMessage = message;
        }

        /// <summary>
        /// The current listing failed with message; posting goes on with what comes next.
        /// </summary>
        protected void PostNext(string message)
        {
            var status = HousePostStatus.Create(false, null, null);
            status.Message = message;
            ItemPostStop(status);
        }

        protected void ItemPostStop(HousePostStatus status)
        {
            postStatus = status;
        }

        /// <summary>
        /// True when the page at url, loaded with this session, contains flag.
        /// </summary>
        protected bool CheckLogin(string url, string flag)
        {
            string body = PostHelper.DownloadString(url, url);
            return !string.IsNullOrEmpty(body) && body.Contains(flag);
        }

        public static string GetContextUrl(string pageUrl, string url)
        {
            return new Uri(new Uri(pageUrl), url ?? string.Empty).AbsoluteUri;
        }

        /// <summary>
        /// Posts the image file as multipart/form-data under fieldName, beside the extra fields if
        /// any, sent under fileName or else the file's own name; returns the reply, or null when
        /// the request fails.
        /// </summary>
        protected string UploadImage(HouseImage img, IDictionary<string, string> fields, string fileName,
            string url, string referer, string fieldName, string contentType)
        {
            using (var content = new MultipartFormDataContent())
            {
                if (fields != null)
                {
                    foreach (var kv in fields)
                    {
                        content.Add(new StringContent(kv.Value, PostHelper.Encoding), kv.Key);
                    }
                }
                var file = new ByteArrayContent(File.ReadAllBytes(img.FilePath));
                file.Headers.ContentType = new MediaTypeHeaderValue(contentType);
                content.Add(file, fieldName, string.IsNullOrEmpty(fileName) ? Path.GetFileName(img.FilePath) : fileName);
                return PostHelper.Send(HttpMethod.Post, url, referer, content);
            }
        }
    }
}
