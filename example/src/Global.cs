/*
 * Configures the example when the application starts. It takes the default database connection
 * string from appSettings and registers each route with DynamicHttpHandling as a URL predicate
 * plus either a handler instance or a factory. It then initializes the API layer with ExampleDb's
 * types and delegates before adding the JSON and SOAP API routes.
 */
using System;
using System.Configuration;
using System.Web;
using Privobex.Data;
using Privobex.Web;
using Privobex.Web.Handlers;
using Privobex.Web.Handlers.Api;

namespace Privobex.Example
{
    /// <summary>
    /// Registers the example's handlers when the host starts the application.
    /// </summary>
    public class Global : HttpApplication
    {
        protected void Application_Start(object sender, EventArgs e)
        {
            DatabaseContext.DefaultConnectionString = ConfigurationManager.AppSettings["ConnectionString"];

            // This route checks the URL inside the factory itself, returning an IndexPage on a
            // match and null otherwise.
            DynamicHttpHandling.AddHandler(args => args.Url == "/" ? new IndexPage() : null);
            DynamicHttpHandling.AddHandler(args => args.Url == "/hello", new HelloHandler());
            DynamicHttpHandling.AddHandler(args => args.Url == "/async", new AsyncHelloHandler());
            DynamicHttpHandling.AddHandler(args => args.Url == "/old", new RedirectHandler("/hello"));
            // This redirect passes two extra true flags that the /old redirect leaves out.
            DynamicHttpHandling.AddHandler(args => args.Url == "/moved", new RedirectHandler("/hello", true, true));

            // These are prefix matches, so they cover every URL under /static/ and /res/.
            // ClientResourceHandler is given the same prefix it is mounted on.
            DynamicHttpHandling.AddHandler(args => args.Url.StartsWith("/static/"), new StaticHandler());
            DynamicHttpHandling.AddHandler(args => args.Url.StartsWith("/res/"), new ClientResourceHandler(typeof(Global).Assembly, "/res/"));
            DynamicHttpHandling.AddHandler(args => args.Url == "/upload", new UploadHandler());
            DynamicHttpHandling.AddHandler(args => args.Url == "/download", new Handler(Downloads.SendReport));
            DynamicHttpHandling.AddHandler(args => args.Url == "/xml", new Handler(Downloads.WriteXml));
            DynamicHttpHandling.AddHandler(args => args.Url == "/page", new TemplatePage());

            // Initialize runs before the API routes are added, so the method list, key lookups and
            // request logger are in place for the first API request.
            ApiKeySecuredHandler.Initialize(typeof(ExampleDb.Outputs), typeof(ExampleDb.Tables), ExampleDb.GetStoredProcs, ExampleDb.GetApiKeys, ExampleDb.GetApiKey, ExampleDb.LogApiRequest);
            // Each API route uses a factory, so every request gets a new handler, while the
            // handlers above are single instances created here and reused.
            DynamicHttpHandling.AddHandler(args => args.Url.StartsWith("/api/json"), args => new ExampleJsonApi());
            DynamicHttpHandling.AddHandler(args => args.Url.StartsWith("/api/soap"), args => new ExampleSoapApi());
        }
    }
}
