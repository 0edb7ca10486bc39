/*
 * A Handler that is also its own IHttpHandler. Registering it makes every matched request redirect
 * to a fixed URL, temporarily or permanently, and can optionally carry the request's query string
 * along.
 */
using System;
using System.Web;

namespace Privobex.Web.Handlers
{
    /// <summary>
    /// A handler that redirects an incoming request to the specified url.
    /// </summary>
    public sealed class RedirectHandler : Handler, IHttpHandler
    {
        /// <summary>
        /// Url to redirect to
        /// </summary>
        private readonly string url;
        /// <summary>
        /// Whether the redirection is permanent or not
        /// </summary>
        private readonly bool permanent;
        /// <summary>
        /// When true, the incoming query, including its "?", is appended verbatim. Example: url
        /// "/new" and request "/old?a=1" give "/new?a=1".
        /// </summary>
        private readonly bool copyQuery;

        public RedirectHandler(string url)
        {
            if (url == null)
                throw new ArgumentNullException("url");
            this.url = url;
        }
        public RedirectHandler(string url, bool permanent)
            : this(url)
        {
            this.permanent = permanent;
        }
        public RedirectHandler(string url, bool permanent, bool copyQueryString)
            : this(url, permanent)
        {
            this.copyQuery = copyQueryString;
        }

        bool IHttpHandler.IsReusable => false;

        public override IHttpHandler GetHttpHandler(GetHandlerParams args)
        {
            // Returns the same instance for every matched request; its fields are set only in the
            // constructors, so they never change between requests.
            return this;
        }

        void IHttpHandler.ProcessRequest(HttpContext context)
        {
            var query = context.Request.Url.Query;

            // Without a query on the request, the plain url is used even when copyQuery is true.
            var dest = this.copyQuery && !string.IsNullOrEmpty(query) ? this.url + query : this.url;

            if (this.permanent)
            {
                context.Response.RedirectPermanentAndCompleteRequest(dest);
            }
            else
            {
                context.Response.RedirectAndCompleteRequest(dest);
            }
        }
    }
}
