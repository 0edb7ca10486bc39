/*
 * Base for handlers that are themselves the IHttpHandler and write a whole response in one
 * synchronous call. GetHttpHandler returns the same instance for every request. The IHttpHandler
 * entry point clears the response, applies the content type and encoding from the overridable
 * properties, and runs the subclass; any failure other than a thread abort goes to ProcessError.
 */
using System;
using System.Text;
using System.Web;
using Privobex.Licensing;

namespace Privobex.Web.Handlers
{
    /// <summary>
    /// Base implementation of the <see cref="IHttpHandler"/> interface that simplifies some boilerplate codes.
    /// </summary>
    public abstract class SimpleHandler : Handler, IHttpHandler, ILicenseable, IAuthenticationRequired
    {
        #region IHttpHandler Members

        bool IHttpHandler.IsReusable
        {
            get { return this.IsReusable; }
        }

        /// <summary>
        /// ThreadAbortException is excluded because Response.End raises it on purpose, and ASP.NET
        /// re-raises it after any catch anyway.
        /// </summary>
        void IHttpHandler.ProcessRequest(HttpContext context)
        {
            context.Response.Clear();
            try
            {
                context.Response.ContentType = this.ResponseContentType;
                context.Response.ContentEncoding = this.ResponseContentEncoding;
                this.ProcessRequest(context);
            }
            catch (Exception ex) when (!(ex is System.Threading.ThreadAbortException))
            {
                this.ProcessError(context, ex);
            }
        }

        /// <summary>
        /// Returns a value that indicates if this handler can be reused.
        /// </summary>
        protected virtual bool IsReusable
        {
            get { return true; }
        }
        protected virtual string ResponseContentType
        {
            get { return "text/plain"; }
        }
        protected virtual Encoding ResponseContentEncoding
        {
            get { return PrivobexLib.UTF8Encoding; }
        }

        #endregion

        #region ILicenseable Members

        public virtual bool LicenseRequired => true;

        #endregion

        #region IAuthenticationRequired Members

        public virtual bool AuthenticationRequired => true;

        #endregion

        /// <summary>
        /// Returning this means one instance serves all requests, so any field holds state shared
        /// across requests.
        /// </summary>
        public sealed override IHttpHandler GetHttpHandler(GetHandlerParams args)
        {
            return this;
        }

        /// <summary>
        /// Handles the specified request.
        /// </summary>
        /// <param name="context">HTTP context.</param>
        protected abstract void ProcessRequest(HttpContext context);

        /// <summary>
        /// Handles a server error.
        /// </summary>
        /// <param name="context">HTTP context.</param>
        /// <param name="ex">Exception that occurred.</param>
        protected virtual void ProcessError(HttpContext context, Exception ex)
        {
            // With unbuffered output, part of the body may already have been sent and headers can
            // no longer change, so nothing is written. Otherwise the partial output is discarded
            // and replaced by a plain-text 500.
            if (context.Response.BufferOutput)
            {
                context.Response.ClearHeaders();
                context.Response.ClearContent();
                context.Response.ContentType = "text/plain";
                context.Response.StatusCode = 500;
                context.Response.Write("ERROR: " + ex.Message);
            }
        }
    }
}
