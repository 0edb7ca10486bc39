using System;
using System.Reflection;
using System.Web;
using Privobex.Web.ClientResources;

namespace Privobex.Web.Handlers
{
    /// <summary>
    /// Base class used for evaluating embedded resources in Privobex applications.
    /// </summary>
    public sealed class ClientResourceHandler : Handler
    {
        /// <summary>
        /// Resources are served only from this one assembly.
        /// </summary>
        private Assembly assembly;
        private String baseResourceUrl;
        private int trimLength;
        private bool doNotThrow404;
        
        /// <summary>
        /// Initializes a new instance of the ClientResourceHandler class, 
        /// deriving the base resource URL from the specified assembly.
        /// </summary>
        /// <param name="embeddedIn">Assembly the resource is embedded in.</param>
        /// <param name="doNotThrow404">Whether or not not to throw an HTTP 404.</param>
        public ClientResourceHandler(Assembly embeddedIn, bool doNotThrow404)
            : this(embeddedIn, null)
        {
            // Set after the chained constructor, so this overload always uses base URL "/" and
            // trims nothing.
            this.doNotThrow404 = doNotThrow404;
        }

        /// <summary>
        /// Initializes a new instance of the ClientResourceHandler class based on the
        /// specified assembly and base resource URL.
        /// </summary>
        /// <param name="embeddedIn">Assembly the resource is embedded in.</param>
        /// <param name="baseResourceUrl">Exact URL path from the client to the handler, including starting and ending slash.</param>
        public ClientResourceHandler(Assembly embeddedIn, string baseResourceUrl)
        {
            if (embeddedIn == null)
            {
                throw new ArgumentNullException("embeddedIn");
            }

            this.assembly = embeddedIn;

            if (baseResourceUrl == null)
            {
                this.baseResourceUrl = "/";
                this.trimLength = 0;
            }
            else
            {
                this.baseResourceUrl = baseResourceUrl;
                // Trims the base path plus the assembly name segment; e.g. base "/res/" with
                // assembly "App.Web" gives "/res/App.Web/", length 13.
                this.trimLength = ("/" + this.baseResourceUrl.Trim('/') + "/" + this.assembly.GetName().Name + "/").Length;
            }
        }

        public override IHttpHandler GetHttpHandler(GetHandlerParams args)
        {
            var context = args.Context;
            // Assumes the request path starts with the base URL and assembly segment; a shorter
            // path makes Substring throw.
            var path = context.Request.Url.AbsolutePath.Substring(this.trimLength);
            var resource = new ClientResource(this.assembly, path);
            var resourceManager = new ClientResourceManager(this.baseResourceUrl, context.Server.MapPath);

            var entry = resource.GetResourceInfo(resourceManager);
            // A missing resource gives either no handler or an HTTP 404, depending on
            // doNotThrow404.
            if (entry == null)
            {
                if (this.doNotThrow404)
                {
                    return null;
                }
                else
                {
                    throw new HttpException(404, "Resource " + path + " does not exist.");
                }
            }

            // Both flags false: embedded resources are served without a license check or login.
            return new DelegatingHttpHandler(c => ProcessRequest(c, entry, resource, resourceManager), false, false);
        }
        private static void ProcessRequest(HttpContext context, IClientResourceInfo entry, ClientResource resource, ClientResourceManager resourceManager)
        {
            // bail out early if the content is the same
            if (context.EnableCaching(entry.LastModified))
                return;

            // Compressed bytes are sent only when the client accepts them and the stored entry is
            // compressed.
            var compressed = context.CompressionSupported() && entry.IsCompressed;

            // Headers must be written before the body starts streaming to the output.
            context.Response.WriteCacheHeaders(resource.ResourcePath, entry.LastModified, compressed);
            resource.WriteResource(context.Response.OutputStream, resourceManager, compressed);
        }
    }
}
