using System;
using System.Configuration;
using System.Web;
using Privobex.Data;
using Privobex.Web;
using Privobex.Web.Handlers;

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

            DynamicHttpHandling.AddHandler(args => args.Url == "/" ? new IndexPage() : null);
            DynamicHttpHandling.AddHandler(args => args.Url == "/hello", new HelloHandler());
            DynamicHttpHandling.AddHandler(args => args.Url == "/async", new AsyncHelloHandler());
            DynamicHttpHandling.AddHandler(args => args.Url == "/old", new RedirectHandler("/hello"));
            DynamicHttpHandling.AddHandler(args => args.Url == "/moved", new RedirectHandler("/hello", true, true));

            DynamicHttpHandling.AddHandler(args => args.Url.StartsWith("/static/"), new StaticHandler());
            DynamicHttpHandling.AddHandler(args => args.Url.StartsWith("/res/"), new ClientResourceHandler(typeof(Global).Assembly, "/res/"));
            DynamicHttpHandling.AddHandler(args => args.Url == "/upload", new UploadHandler());
            DynamicHttpHandling.AddHandler(args => args.Url == "/download", new Handler(Downloads.SendReport));
            DynamicHttpHandling.AddHandler(args => args.Url == "/xml", new Handler(Downloads.WriteXml));
        }
    }
}
