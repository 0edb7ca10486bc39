/*
 * Lets tests answer requests in-process against TestWorkerRequest. Send builds the HttpContext and
 * runs the optional prepare step before DynamicHttpHandling chooses the handler. Run executes the
 * handler and then performs the final flush that writes status, headers and body into the request
 * object.
 */
using System;
using System.Reflection;
using System.Web;
using Privobex.Web;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Privobex.Tests
{
    /// <summary>
    /// Answers requests in-process: the handler comes from DynamicHttpHandling as the host asks for
    /// it, runs, and the response is flushed as at the end of a request.
    /// </summary>
    internal static class Http
    {
        /// <summary>
        /// The non-public Flush(bool) overload of HttpResponse; Run calls it with true, as at the
        /// end of a request.
        /// </summary>
        private static readonly MethodInfo FinalFlush = typeof(HttpResponse).GetMethod("Flush", BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(bool) }, null);

        public static TestWorkerRequest Get(string url, params (string Name, string Value)[] headers)
        {
            var request = new TestWorkerRequest("GET", url, null, headers);
            Send(request);
            return request;
        }

        public static HttpContext Send(TestWorkerRequest request, Action<HttpContext> prepare = null)
        {
            var context = new HttpContext(request);
            prepare?.Invoke(context);
            var handler = ((IHttpHandlerFactory)new DynamicHttpHandling()).GetHandler(context, request.GetHttpVerbName(), context.Request.Path, request.GetFilePathTranslated());
            Assert.NotNull(handler);
            Run(handler, context);
            return context;
        }

        public static void Run(IHttpHandler handler, HttpContext context)
        {
            // An asynchronous handler is driven to completion by ending the operation straight
            // after beginning it, so Run returns only when the handler is done.
            if (handler is IHttpAsyncHandler asyncHandler)
                asyncHandler.EndProcessRequest(asyncHandler.BeginProcessRequest(context, null, null));
            else
                handler.ProcessRequest(context);

            FinalFlush.Invoke(context.Response, new object[] { true });
        }
    }
}
