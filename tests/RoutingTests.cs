/*
 * Checks how DynamicHttpHandling chooses a handler from registered predicates. Requests go through
 * Http.Get or straight to the factory's GetHandler. The assertions expect the first registration
 * whose predicate accepts the URL to answer, a URL that no predicate accepts to get a null
 * handler, and a repeated or null handler to be refused with an exception.
 */
using System;
using System.Web;
using Privobex.Web;
using Xunit;

namespace Privobex.Tests
{
    public class RoutingTests
    {
        [Fact]
        public void FirstMatchingRegistrationWins()
        {
            DynamicHttpHandling.AddHandler(args => false, new Handler(c => c.Response.Write("predicate failed")));
            DynamicHttpHandling.AddHandler(args => args.Url == "/routing/first" ? null : null);
            // "/routing/first" also satisfies the StartsWith predicate registered after it, so the
            // expected "first" response shows that the earlier registration wins.
            DynamicHttpHandling.AddHandler(args => args.Url == "/routing/first", new Handler(c => c.Response.Write("first")));
            DynamicHttpHandling.AddHandler(args => args.Url.StartsWith("/routing/"), args => new Handler(c => c.Response.Write("second " + args.Url)).GetHttpHandler(args));

            Assert.Equal("first", Http.Get("/routing/first").ResponseText);
            Assert.Equal("second /routing/other", Http.Get("/routing/other").ResponseText);

            var unmatched = new HttpContext(new TestWorkerRequest("GET", "/unregistered"));
            Assert.Null(((IHttpHandlerFactory)new DynamicHttpHandling()).GetHandler(unmatched, "GET", "/unregistered", null));
        }

        [Fact]
        public void SameHandlerIsRefusedTwice()
        {
            var handler = new Handler(c => { });
            DynamicHttpHandling.AddHandler(args => args.Url == "/routing/twice", handler);

            Assert.Throws<ArgumentException>(() => DynamicHttpHandling.AddHandler(args => true, handler));
            Assert.Throws<ArgumentNullException>(() => DynamicHttpHandling.AddHandler((Handler)null));
        }
    }
}
