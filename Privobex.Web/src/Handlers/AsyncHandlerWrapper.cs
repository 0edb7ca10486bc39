using System;
using System.Runtime.Remoting.Messaging;
using System.Web;
using Privobex.Web;

namespace Privobex.Web.Handlers
{
    /// <summary>
    /// Wraps an async handler in a way that sets the Remoting CallContext.
    /// </summary>
    public sealed class AsyncHandlerWrapper : IHttpAsyncHandler
    {
        private readonly IHttpAsyncHandler wrapped;

        /// <summary>
        /// Callers hold no guarantee against null here, so a null handler only fails later in
        /// BeginProcessRequest or EndProcessRequest.
        /// </summary>
        public AsyncHandlerWrapper(IHttpAsyncHandler wrapped)
        {
            this.wrapped = wrapped;
        }

        /// <summary>
        /// A new wrapper is expected per request; reuse would let one request's call context data
        /// be set while another is still running.
        /// </summary>
        bool IHttpHandler.IsReusable
        {
            get { return false; }
        }

        /// <summary>
        /// Sets the Remoting CallContext before forwarding the request to the wrapped HttpHandler.
        /// </summary>
        /// <param name="context">HttpContext encapsulating HTTP specific data about current request.</param>
        /// <param name="cb">Async callback method to invoke after an asynchronous operation ends.</param>
        /// <param name="extraData">Any additional data that was supplied when request processing was invoked.</param>
        /// <returns>IAsyncResult for the wrapped asynchronous operation.</returns>
        public IAsyncResult BeginProcessRequest(HttpContext context, AsyncCallback cb, object extraData)
        {
            // Mono apparently can't track HttpContext.Current in the sync context all the time
            // (e.g. when running multiple async web requests concurrently).
            // Instead, the call context is stored in a thread-safe CallContext
            CallContext.LogicalSetData("HttpContextThatWorksOnLinux", new CallContextWrapper(context));

            // The call context entry must already be set when the wrapped handler starts, since
            // its async continuations capture the logical call context at that moment.
            return this.wrapped.BeginProcessRequest(context, cb, extraData);
        }

        /// <summary>
        /// Removes the Remoting CallContext after forwarding the request to the wrapped handler.
        /// </summary>
        /// <param name="result">IAsyncResult object that was returned from the wrapped handler.</param>
        public void EndProcessRequest(IAsyncResult result)
        {
            // The entry is cleared in finally so a failing wrapped handler does not leave a stale
            // context visible to later work on this logical call context.
            try
            {
                this.wrapped.EndProcessRequest(result);
            }
            finally
            {
                CallContext.LogicalSetData("HttpContextThatWorksOnLinux", null);
            }
        }

        /// <summary>
        /// This wrapper serves only the asynchronous pipeline; a synchronous call always throws.
        /// </summary>
        void IHttpHandler.ProcessRequest(HttpContext context)
        {
            throw new NotSupportedException();
        }
    }
}
