using System;
using System.Globalization;
using System.Web;

namespace Privobex.Web
{
    public static partial class HttpResponseExtensions
    {
        /// <summary>
        /// Redirects the client to a new URL and completes the request, without ending execution
        /// of the current page.
        /// </summary>
        /// <param name="response">HTTP response.</param>
        /// <param name="url">The target location.</param>
        public static void RedirectAndCompleteRequest(this HttpResponse response, string url)
        {
            response.Redirect(url, false);
            HttpContext.Current?.ApplicationInstance?.CompleteRequest();
        }
        /// <summary>
        /// Redirects a client to a new URL and completes the request, without ending execution of
        /// the current page, and sends an HTTP status code of 301 (Moved Permanently) to the client.
        /// </summary>
        /// <param name="response">HTTP response.</param>
        /// <param name="url">The target location.</param>
        public static void RedirectPermanentAndCompleteRequest(this HttpResponse response, string url)
        {
            response.RedirectPermanent(url, false);
            HttpContext.Current?.ApplicationInstance?.CompleteRequest();
        }

        public static bool IsRequestBeingRedirectedThatAlsoWorksOnLinux(this HttpResponse response)
        {
            // Also checks the status codes directly, because a redirect may be set without the
            // flag being raised.
            return response.IsRequestBeingRedirected || response.StatusCode == 302 || response.StatusCode == 301;
        }

        public static void WriteCacheHeaders(this HttpResponse response, string fileName, DateTime lastModified, bool compressed)
        {
            string eTag;
            var now = DateTime.Now;
            if (lastModified > now)
                lastModified = new DateTime(now.Ticks - (now.Ticks % TimeSpan.TicksPerSecond));
            long time = lastModified.ToFileTime();
            long nowTime = now.ToFileTime();
            string s = time.ToString("X8", CultureInfo.InvariantCulture);
            // Changes within the last 3 seconds get a weak ETag, since the file may still be
            // settling within the timestamp's resolution.
            if (nowTime - time <= 30000000L /*3 seconds*/)
                eTag = "W/\"" + s + "\"";
            else
                eTag = "\"" + s + "\"";

            response.ContentType = MimeMapping.GetMimeMapping(fileName);
            if (compressed)
                response.AppendHeader("Content-Encoding", "gzip");
            // Expiry is one day from now regardless of the last-modified time.
            response.Cache.SetExpires(DateTime.Now.AddDays(1.0));
            response.Cache.SetLastModified(lastModified);
            response.Cache.SetETag(eTag);
            response.Cache.SetCacheability(HttpCacheability.Public);
        }
    }
}
