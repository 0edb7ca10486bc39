using System.Threading.Tasks;
using System.Web;
using Privobex.Licensing;
using Privobex.Web.PageFree;
using System.Text;
using System;
using Privobex.Web;

namespace Privobex.Web.Handlers
{
    /// <summary>
    /// Base class used for standalone asynchronous HTTP handler.
    /// </summary>
    public abstract class SimpleAsyncHandler : Handler, IHttpHandler, ILicenseable, IAuthenticationRequired, IHttpAsyncHandler
    {
        /// <summary>
        /// Lazy creation yields one WrappedHandler per instance, shared by GetHttpHandler and the
        /// explicit interface forwards.
        /// </summary>
        private Lazy<WrappedHandler> handler;

        /// <summary>
        /// Handles the current HTTP request.
        /// </summary>
        /// <param name="context">HttpContext encapsulating HTTP specific data about current request.</param>
        /// <returns>Task instance.</returns>
        protected abstract Task ProcessRequestAsync(HttpContext context);

        /// <summary>
        /// Initializes a new instance of the SimpleAsyncHandler class.
        /// </summary>
        protected SimpleAsyncHandler()
        {
            this.handler = new Lazy<WrappedHandler>(() => new WrappedHandler(this));
        }

        /// <summary>
        /// Gets a value indicating whether a valid license is required to execute the annotated functionality.
        /// </summary>
        public virtual bool LicenseRequired
        {
            get { return true; }
        }
        /// <summary>
        /// Gets a value indicating whether authentication is required before the annotated functionality is executed.
        /// </summary>
        public virtual bool AuthenticationRequired
        {
            get { return true; }
        }

        /// <summary>
        /// Gets the value of the &quot;Content-Type&quot; HTTP header.
        /// </summary>
        protected virtual string ResponseContentType
        {
            get { return "text/plain"; }
        }
        /// <summary>
        /// Gets the content-encoding used for response text (when using text functions).
        /// </summary>
        protected virtual Encoding ResponseContentEncoding
        {
            get { return PrivobexLib.UTF8Encoding; }
        }

        bool IHttpHandler.IsReusable
        {
            get { return false; }
        }

        /// <summary>
        /// Sealed so every route into this handler goes through WrappedHandler and its error
        /// handling.
        /// </summary>
        public sealed override IHttpHandler GetHttpHandler(GetHandlerParams args)
        {
            return this.handler.Value;
        }

        /// <summary>
        /// Handles any exceptions thrown when processing the request. By default, a buffered response
        /// is replaced with a plain-text HTTP 500 error message.
        /// </summary>
        /// <param name="context">HttpContext encapsulating HTTP specific data about current request.</param>
        /// <param name="ex">Exception instance thrown by the process request delegate.</param>
        protected virtual Task ProcessErrorAsync(HttpContext context, Exception ex)
        {
            // Headers and content can only be replaced while output is still buffered; with
            // unbuffered output, whatever was already sent stays and the error is not written.
            if (context.Response.BufferOutput)
            {
                context.Response.ClearHeaders();
                context.Response.ClearContent();
                context.Response.ContentType = "text/plain";
                context.Response.StatusCode = 500;
                // The exception message is sent to the client as the body of the 500 reply.
                context.Response.Write("ERROR: " + ex.Message);
            }
            return PrivobexLib.NullTask;
        }

        void IHttpHandler.ProcessRequest(HttpContext context)
        {
            ((IHttpHandler)this.handler.Value).ProcessRequest(context);
        }
        IAsyncResult IHttpAsyncHandler.BeginProcessRequest(HttpContext context, AsyncCallback cb, object extraData)
        {
            return ((IHttpAsyncHandler)this.handler.Value).BeginProcessRequest(context, cb, extraData);
        }
        void IHttpAsyncHandler.EndProcessRequest(IAsyncResult result)
        {
            ((IHttpAsyncHandler)this.handler.Value).EndProcessRequest(result);
        }

        /// <summary>
        /// Adapts the abstract handler to HttpTaskAsyncHandler and funnels every failure into
        /// ProcessErrorAsync.
        /// </summary>
        private sealed class WrappedHandler : HttpTaskAsyncHandler, ILicenseable
        {
            private SimpleAsyncHandler wrapped;

            public WrappedHandler(SimpleAsyncHandler handler)
            {
                this.wrapped = handler;
            }

            public bool LicenseRequired
            {
                get { return this.wrapped.LicenseRequired; }
            }

            public override async Task ProcessRequestAsync(HttpContext context)
            {
                // Clearing first drops anything written before this handler ran, so the reply
                // holds only this handler's output.
                context.Response.Clear();
                try
                {
                    // Content type and encoding are set inside the try so a throwing override is
                    // handled like a request failure.
                    context.Response.ContentType = this.wrapped.ResponseContentType;
                    context.Response.ContentEncoding = this.wrapped.ResponseContentEncoding;

                    await this.wrapped.ProcessRequestAsync(context);
                }
                catch (System.Threading.ThreadAbortException)
                {
                    // forcibly rethrow these exceptions
                    throw;
                }
                catch (Exception e)
                {
                    // Any exception thrown inside ProcessErrorAsync itself propagates to the
                    // caller.
                    await this.wrapped.ProcessErrorAsync(context, e);
                }
            }
        }
    }
}
