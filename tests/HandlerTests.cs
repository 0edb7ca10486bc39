/*
 * Checks handler base classes and wrappers by running them in-process. SimpleHandler and
 * SimpleAsyncHandler set the response type and turn a thrown exception into status 500 with its
 * message. RedirectHandler sends 302 or 301 responses. AsyncHandlerWrapper exposes the HttpContext
 * through the logical call context while the inner handler runs. The redirect test needs an
 * HttpApplication, HttpContext.Current and the application paths set up and torn down around each
 * request, and reads a private field to confirm the request was ended.
 */
using System;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using Privobex.Web;
using Privobex.Web.Handlers;
using Xunit;

namespace Privobex.Tests
{
    public class HandlerTests
    {
        /// <summary>
        /// Writes a non-ASCII character before an optional failure, so tests see both the declared
        /// encoding and what becomes of output already written when the handler throws.
        /// </summary>
        private sealed class FailingHandler : SimpleHandler
        {
            protected override string ResponseContentType => "text/html";
            protected override Encoding ResponseContentEncoding => Encoding.ASCII;

            protected override void ProcessRequest(HttpContext context)
            {
                // With ASCII as the response encoding, é cannot be encoded and arrives as "?".
                context.Response.Write("partial é");
                if (context.Request.QueryString["fail"] != null)
                    throw new InvalidOperationException("sync failure");
            }
        }
        private sealed class FailingAsyncHandler : SimpleAsyncHandler
        {
            protected override async Task ProcessRequestAsync(HttpContext context)
            {
                await Task.Delay(1);
                context.Response.Write("partial é");
                if (context.Request.QueryString["fail"] != null)
                    throw new InvalidOperationException("async failure");
            }
        }

        [Fact]
        public void SimpleHandlersSetTypeAndTurnExceptionsInto500()
        {
            DynamicHttpHandling.AddHandler(args => args.Url == "/handlers/sync", new FailingHandler());
            DynamicHttpHandling.AddHandler(args => args.Url == "/handlers/async", new FailingAsyncHandler());

            var ok = Http.Get("/handlers/sync");
            Assert.Equal(200, ok.Status);
            Assert.Equal("text/html", ok.ResponseHeaders["Content-Type"]);
            Assert.Equal("partial ?", ok.ResponseText);

            var asyncOk = Http.Get("/handlers/async");
            // The async handler declares no type, so text/plain applies and é comes through
            // unchanged.
            Assert.StartsWith("text/plain", asyncOk.ResponseHeaders["Content-Type"]);
            Assert.Equal("partial é", asyncOk.ResponseText);

            var failed = Http.Get("/handlers/sync?fail=1");
            Assert.Equal(500, failed.Status);
            Assert.StartsWith("text/plain", failed.ResponseHeaders["Content-Type"]);
            // The partial output is gone: the body holds only "ERROR: " plus the exception
            // message, and the type is text/plain.
            Assert.Equal("ERROR: sync failure", failed.ResponseText);

            var asyncFailed = Http.Get("/handlers/async?fail=1");
            Assert.Equal(500, asyncFailed.Status);
            Assert.Equal("ERROR: async failure", asyncFailed.ResponseText);
        }

        [Fact]
        public void RedirectHandlerSendsTemporaryAndPermanentRedirects()
        {
            DynamicHttpHandling.AddHandler(args => args.Url == "/redirect/temporary", new RedirectHandler("/target"));
            // With both flags true the redirect is a 301 that carries the query string over, as
            // the Location assertion below shows.
            DynamicHttpHandling.AddHandler(args => args.Url == "/redirect/permanent", new RedirectHandler("/target", true, true));

            // The application's request is completed, as the host sees it: Mono reads the current
            // context's configuration while redirecting, so the application paths are set meanwhile.
            var stopProcessing = typeof(HttpApplication).GetField("stop_processing", BindingFlags.Instance | BindingFlags.NonPublic);
            // Runs one request with a fresh HttpApplication as the context's application and as
            // HttpContext.Current, then clears that state and the application paths in finally so
            // later tests start without them.
            TestWorkerRequest redirect(string url)
            {
                var application = new HttpApplication();
                var request = new TestWorkerRequest("GET", url);
                AppDomain.CurrentDomain.SetData(".appVPath", "/");
                AppDomain.CurrentDomain.SetData(".appPath", AppDomain.CurrentDomain.BaseDirectory);
                try
                {
                    Http.Send(request, context =>
                    {
                        context.ApplicationInstance = application;
                        HttpContext.Current = context;
                    });
                }
                finally
                {
                    HttpContext.Current = null;
                    AppDomain.CurrentDomain.SetData(".appVPath", null);
                    AppDomain.CurrentDomain.SetData(".appPath", null);
                }
                // stop_processing being set shows the redirect ended the application's request
                // instead of letting it continue.
                Assert.True((bool)stopProcessing.GetValue(application));
                return request;
            }

            var temporary = redirect("/redirect/temporary?x=1");
            Assert.Equal(302, temporary.Status);
            Assert.Equal("/target", temporary.ResponseHeaders["Location"]);

            var permanent = redirect("/redirect/permanent?x=1&y=2");
            Assert.Equal(301, permanent.Status);
            // The temporary redirect dropped "?x=1", while the permanent one appends the full
            // query string to the target.
            Assert.Equal("/target?x=1&y=2", permanent.ResponseHeaders["Location"]);
        }

        /// <summary>
        /// Reads the logical call context only after an await, so the context it records has to
        /// flow with the call context rather than stay with a thread.
        /// </summary>
        private sealed class CallContextReader : HttpTaskAsyncHandler
        {
            public HttpContext Seen { get; private set; }

            public override async Task ProcessRequestAsync(HttpContext context)
            {
                await Task.Delay(1);
                this.Seen = (CallContext.LogicalGetData("HttpContextThatWorksOnLinux") as CallContextWrapper)?.Context;
            }
        }

        [Fact]
        public void AsyncHandlerWrapperSetsCallContextWhileRunning()
        {
            var inner = new CallContextReader();
            var context = new HttpContext(new TestWorkerRequest("GET", "/wrapped"));

            Http.Run(new AsyncHandlerWrapper(inner), context);

            Assert.Same(context, inner.Seen);
            // Once the wrapper has finished, the slot is cleared again.
            Assert.Null(CallContext.LogicalGetData("HttpContextThatWorksOnLinux"));
        }
    }
}
