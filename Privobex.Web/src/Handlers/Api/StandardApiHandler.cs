/*
 * Base for asynchronous handlers that turns exceptions from a subclass's
 * ProcessRequestInternalAsync into plain-text error responses. An HttpException keeps its status
 * code and message, a ThreadAbortException passes through, and anything else becomes a 500. The
 * EnsureMethod overloads throw a 405 HttpException, so a wrong verb reaches the client the same
 * way.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Privobex.Diagnostics;

namespace Privobex.Web.Handlers.Api
{
    /// <summary>
    /// Provides a generic implementation of an API handler.
    /// </summary>
    public abstract class StandardApiHandler : HttpTaskAsyncHandler
    {
        protected abstract Task ProcessRequestInternalAsync(HttpContext context);

        public override async Task ProcessRequestAsync(HttpContext context)
        {
            try
            {
                await this.ProcessRequestInternalAsync(context);
            }
            catch (ThreadAbortException)
            {
                // ASP.NET raises this for requests ended early, as by Response.End, so it is
                // rethrown rather than reported as an error.
                throw;
            }
            catch (HttpException ex)
            {
                WriteError(context, ex.GetHttpCode(), ex.Message);
            }
            catch (Exception ex)
            {
                // Only a generic message is returned with status 500, and the full exception is
                // logged.
                WriteError(context, 500, "An internal error occurred.");
                Logger.Log(MessageLevel.Error, "Unhandled exception processing " + context.Request.Path, null, ex.ToString(), ex);
            }
        }

        /// <summary>
        /// The comparison is ordinal and case-sensitive, so "get" fails a check for "GET".
        /// </summary>
        protected static void EnsureMethod(HttpContext context, string method)
        {
            if (context.Request.HttpMethod != method)
                throw new HttpException(405, "Only " + method + " is supported for this URL.");
        }
        protected static void EnsureMethod(HttpContext context, string method1, string method2)
        {
            if (context.Request.HttpMethod != method1 && context.Request.HttpMethod != method2)
                throw new HttpException(405, "Only " + method1 + " or " + method2 + " is supported for this URL.");
        }
        protected static void EnsureMethod(HttpContext context, string method1, string method2, string method3)
        {
            if (context.Request.HttpMethod != method1 && context.Request.HttpMethod != method2 && context.Request.HttpMethod != method3)
                throw new HttpException(405, "Only " + method1 + ", " + method2 + ", or " + method3 + " is supported for this URL.");
        }
        /// <summary>
        /// Clear first discards any buffered output, so partial results don't precede the error
        /// text.
        /// </summary>
        protected static void WriteError(HttpContext context, int statusCode, string message)
        {
            context.Response.Clear();
            context.Response.StatusCode = statusCode;
            context.Response.ContentType = "text/plain";
            context.Response.Output.Write(message);
        }
    }
}
