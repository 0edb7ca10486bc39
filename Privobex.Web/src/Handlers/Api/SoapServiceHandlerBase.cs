/*
 * Serves a web service type through ASP.NET's own SOAP handling; the type is either passed in or,
 * by default, the one generated for a root namespace. For each request it gets a handler from
 * WebServiceHandlerFactory's non-public CoreGetHandler, reached by reflection, and passes the
 * request to it.
 */
using System;
using System.Web;
using System.Web.Services;
using System.Web.Services.Protocols;
using Privobex.Diagnostics;

namespace Privobex.Web.Handlers.Api
{
    public abstract class SoapServiceHandlerBase : IHttpHandler
    {
        private readonly Type serviceType;

        protected SoapServiceHandlerBase(Type serviceType)
        {
            this.serviceType = serviceType;
        }
        protected SoapServiceHandlerBase(string rootNamespace)
            : this(SoapServiceGenerator.GetWebServiceType(rootNamespace))
        {
        }

        /// <summary>
        /// One instance serves many requests, since its only field is the read-only service type.
        /// </summary>
        bool IHttpHandler.IsReusable => true;
        void IHttpHandler.ProcessRequest(HttpContext context)
        {
            // The handler is fetched outside the try, so a failure here is not logged by this
            // class.
            var handler = CoreGetHandler(this.serviceType, context, context.Request, context.Response);
            // Any exception thrown while processing is logged and passed on to the host.
            try
            {
                handler.ProcessRequest(context);
            }
            catch (Exception ex)
            {
                Logger.Log(MessageLevel.Error, "Unhandled exception processing " + context.Request.Path, null, ex.ToString(), ex);
                throw;
            }
        }

        private static IHttpHandler CoreGetHandler(Type type, HttpContext context, HttpRequest request, HttpResponse response)
        {
            return (IHttpHandler)typeof(WebServiceHandlerFactory)
                .GetMethod("CoreGetHandler", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .Invoke(new WebServiceHandlerFactory(), new object[] { type, context, request, response });
        }
    }
}
