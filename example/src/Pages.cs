/*
 * Example pages. IndexPage renders a list of links to the example's routes, including the
 * addresses DynamicHttpHandling builds for the AjaxMethods delegates. HelloHandler and
 * AsyncHelloHandler show a synchronous and an asynchronous SimpleHandler. AjaxMethods holds the
 * [AjaxMethod] targets those addresses call. TemplatePage fills an embedded template's
 * placeholders from the properties of an anonymous object.
 */
using System;
using System.Threading.Tasks;
using System.Web;
using Privobex.Web;
using Privobex.Web.Handlers;

namespace Privobex.Example
{
    /// <summary>
    /// Lists the example's addresses, with the ajax addresses that DynamicHttpHandling hands out.
    /// </summary>
    public sealed class IndexPage : SimpleHandler
    {
        protected override string ResponseContentType => "text/html";

        protected override void ProcessRequest(HttpContext context)
        {
            using (var writer = new SlimHtmlTextWriter(context.Response.Output))
            {
                writer.WriteStartTag("ul");
                // The last three addresses are generated from delegates, and each gets its
                // arguments appended as a query string.
                foreach (var url in new[]
                {
                    "/hello", "/hello?fail=yes", "/async", "/old", "/moved?x=1",
                    "/static/hello.txt", "/static/notes.txt", "/res/Privobex.Example/site.css", "/res/Privobex.Example/readme.txt", "/upload", "/download", "/xml", "/page",
                    DynamicHttpHandling.GetJavascriptDataUrl(new Func<int, int, object>(AjaxMethods.Add)) + "?a=2&b=3",
                    DynamicHttpHandling.GetProcessRequestDelegateUrl(AjaxMethods.Echo) + "?text=hi",
                    DynamicHttpHandling.GetAsyncProcessRequestDelegateUrl(AjaxMethods.EchoAsync) + "?text=hi"
                })
                {
                    // Each address becomes a list item holding a link. The two WriteEndTag calls
                    // close the link and then the item.
                    writer.WriteStartTag("li");
                    writer.WriteStartTag("a");
                    writer.WriteAttribute("href", url);
                    writer.WriteEncodedText(url);
                    writer.WriteEndTag();
                    writer.WriteEndTag();
                }
                writer.WriteEndTag();
            }
        }
    }

    /// <summary>
    /// Greets; a "fail" query value makes it throw, which SimpleHandler answers with a 500.
    /// </summary>
    public sealed class HelloHandler : SimpleHandler
    {
        protected override void ProcessRequest(HttpContext context)
        {
            // Only a missing fail key skips the throw. An empty value such as "?fail=" still
            // throws, because it is not null.
            var fail = context.Request.QueryString["fail"];
            if (fail != null)
                throw new InvalidOperationException("failed on request: " + fail);

            context.Response.Write("Hello from a SimpleHandler.");
        }
    }

    public sealed class AsyncHelloHandler : SimpleAsyncHandler
    {
        protected override async Task ProcessRequestAsync(HttpContext context)
        {
            // The await makes the response write happen after a real asynchronous step rather than
            // inline.
            await Task.Delay(10);
            context.Response.Write("Hello from a SimpleAsyncHandler.");
        }
    }

    public static class AjaxMethods
    {
        /// <summary>
        /// Returns an anonymous object for the handler to serialize. When the query leaves out b,
        /// it falls back to 1.
        /// </summary>
        [AjaxMethod]
        public static object Add(int a, int b = 1) => new { a, b, sum = a + b };

        [AjaxMethod]
        public static void Echo(HttpContext context) => context.Response.Write("sync delegate: " + context.Request.QueryString["text"]);

        [AjaxMethod]
        public static async Task EchoAsync(HttpContext context)
        {
            // Task.Yield makes the rest of the method run as a continuation, so the write happens
            // after the first await.
            await Task.Yield();
            context.Response.Write("async delegate: " + context.Request.QueryString["text"]);
        }
    }
}

namespace Privobex.Example
{
    using Privobex.Web.Controls;
    using Privobex.Web.DP;

    /// <summary>
    /// An HTML page from the embedded template page.html, its placeholders filled by a StyleBlock,
    /// an HtmlStreamWriter over content.cs.html, a writer action and a text that needs encoding.
    /// </summary>
    public sealed class TemplatePage : SimpleHandler
    {
        /// <summary>
        /// The template is loaded once, from the embedded page.html, and shared by every request.
        /// </summary>
        private static readonly FauxMasterPage Template = FauxMasterPage.LoadResource(typeof(TemplatePage).Assembly, "page.html");

        protected override string ResponseContentType => "text/html";

        protected override void ProcessRequest(HttpContext context)
        {
            using (var writer = new SlimHtmlTextWriter(context.Response.Output))
            {
                // Each property name matches a placeholder. Content receives a function that opens
                // the resource stream, not a stream that is already open.
                Template.Render(writer, new
                {
                    Title = "Templates & <placeholders>",
                    Style = new StyleBlock(".note { color: #336; }"),
                    Content = new HtmlStreamWriter(() => typeof(TemplatePage).Assembly.GetManifestResourceStream("Privobex.Example.resources.content.cs.html")),
                    Footer = (Action<SlimHtmlTextWriter>)(w =>
                    {
                        // The footer action writes its element through the writer it is handed,
                        // stamped with the current UTC time.
                        w.WriteStartTag("footer");
                        w.WriteEncodedText("Rendered at " + DateTime.UtcNow.ToString("u"));
                        w.WriteEndTag();
                    })
                });
            }
        }
    }
}
