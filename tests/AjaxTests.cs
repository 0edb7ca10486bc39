/*
 * Tests the Ajax delegate routes of DynamicHttpHandling. Target, Stateless, Stateful and
 * Generic<T> supply the methods being addressed, Post builds form-encoded requests, and each test
 * sends requests through Http and checks statuses, headers and bodies. The tests cover the URL
 * format, argument conversion from query and form, gzip responses, HttpContext delegates, refusal
 * of unmarked methods and of targets that have instance state, and anti-CSRF tokens tied to the
 * signed-in user.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using Privobex.Web;
using Privobex.Web.Handlers;
using Privobex.Web.Security;
using Xunit;

namespace Privobex.Tests
{
    public class AjaxTests
    {
        public static class Target
        {
            /// <summary>
            /// Describe mixes required, nullable and defaulted parameters of several types, so one
            /// call can test each kind of conversion.
            /// </summary>
            [AjaxMethod]
            public static object Describe(int number, bool flag, DateTime? when, string text = "default", double ratio = 0.5) => new { number, flag, when, text, ratio };

            [AjaxMethod]
            public static void Sync(HttpContext context) => context.Response.Write("sync ran");

            [AjaxMethod]
            public static async Task Async(HttpContext context)
            {
                await Task.Delay(1);
                context.Response.Write("async ran");
            }

            /// <summary>
            /// This method has no AjaxMethod attribute, so calling it through its URL must fail.
            /// </summary>
            public static object NotMarked() => "should not run";

            /// <summary>
            /// This method requires a valid anti-CSRF token with each request.
            /// </summary>
            [AjaxMethod(ValidateAntiCsrfToken = true)]
            public static object Protected() => "protected ran";
        }
        /// <summary>
        /// Stateless and Stateful both expose instance methods. Only Stateful has a field, and
        /// GetUrl refuses it.
        /// </summary>
        public sealed class Stateless
        {
            [AjaxMethod]
            public object Greet(string name) => "hello " + name;
        }
        public sealed class Stateful
        {
            private readonly string name = "state";

            [AjaxMethod]
            public object Greet() => this.name;
        }
        /// <summary>
        /// Shows that the generic type argument survives the trip through the URL.
        /// </summary>
        public static class Generic<T>
        {
            [AjaxMethod]
            public static object TypeName() => typeof(T).Name;
        }

        private static TestWorkerRequest Post(string url, string form, params (string, string)[] headers)
        {
            var request = new TestWorkerRequest("POST", url, Encoding.UTF8.GetBytes(form), headers);
            // The Content-Type header makes the body be read as form fields.
            request.RequestHeaders.Add(("Content-Type", "application/x-www-form-urlencoded"));
            return request;
        }

        [Fact]
        public void JsonMethodAddressRoundTripsAndConvertsArguments()
        {
            var url = DynamicHttpHandling.GetJavascriptDataUrl(new Func<int, bool, DateTime?, string, double, object>(Target.Describe));
            // The expected URL ends with the assembly name, the full type name with the
            // nested-type "+" escaped as %2B, and the method name.
            Assert.Equal("/0x44/Privobex.Tests/Privobex.Tests.AjaxTests%2BTarget/Describe", url);

            // The arguments are split between the two sources: text and when come from the query,
            // number and flag from the form. ratio is absent, so its default of 0.5 applies.
            var request = Post(url + "?text=query&when=2024-02-03", "number=42&flag=true");
            Http.Send(request);
            Assert.Equal("application/json", request.ResponseHeaders["Content-Type"]);
            Assert.Equal("{\"number\":42,\"flag\":true,\"when\":\"2024-02-03T00:00:00\",\"text\":\"query\",\"ratio\":0.5}", request.ResponseText);

            // An empty when becomes null. The text contains quotes and backslashes, which checks
            // the JSON escaping of the gzipped answer.
            var gzipped = Http.Get(url + "?number=1&flag=false&when=&ratio=2.5&text=" + HttpUtility.UrlEncode("\"say \\\"hi\\\"\""), ("Accept-Encoding", "gzip, deflate"));
            Assert.Equal("gzip", gzipped.ResponseHeaders["Content-Encoding"]);
            using (var reader = new StreamReader(new GZipStream(new MemoryStream(gzipped.ResponseBody), CompressionMode.Decompress)))
                Assert.Equal("{\"number\":1,\"flag\":false,\"when\":null,\"text\":\"say \\\"hi\\\"\",\"ratio\":2.5}", reader.ReadToEnd());
            // The query value "null" reaches the method as a null string, so the greeting ends
            // after the space.
            Assert.Equal("\"hello \"", Http.Get(Ajax.GetUrl(new Func<string, object>(new Stateless().Greet)) + "?name=null").ResponseText);

            Assert.Equal("\"hello you\"", Http.Get(Ajax.GetUrl(new Func<string, object>(new Stateless().Greet)) + "?name=you").ResponseText);
            // The answer names the type argument Stateless.
            Assert.Equal("\"Stateless\"", Http.Get(Ajax.GetUrl(new Func<object>(Generic<Stateless>.TypeName))).ResponseText);
        }

        [Fact]
        public void HttpContextDelegatesRun()
        {
            Assert.Equal("sync ran", Http.Get(DynamicHttpHandling.GetProcessRequestDelegateUrl(Target.Sync)).ResponseText);
            Assert.Equal("async ran", Http.Get(DynamicHttpHandling.GetAsyncProcessRequestDelegateUrl(Target.Async)).ResponseText);
        }

        [Fact]
        public void UnmarkedMethodsAndStatefulTargetsAreRefused()
        {
            // GetUrl succeeds for the unmarked method; the refusal comes only when the request
            // runs.
            Assert.Throws<InvalidOperationException>(() => Http.Get(Ajax.GetUrl(new Func<object>(Target.NotMarked))));
            // A target with instance state is refused when the URL is built, before any request is
            // made.
            Assert.Throws<ArgumentException>(() => Ajax.GetUrl(new Func<object>(new Stateful().Greet)));
        }

        [Fact]
        public void AntiCsrfTokenMustBeTheRequestUsers()
        {
            var url = Ajax.GetUrl(new Func<object>(Target.Protected));
            // Sets the user first and then creates and caches the token, because the token belongs
            // to whichever user is set at that moment.
            Action<HttpContext> signIn(string user) => context =>
            {
                context.User = new GenericPrincipal(new GenericIdentity(user), new string[0]);
                AntiCsrfContext.CreateAndCacheToken(context);
            };
            // Mints a token on a separate context for the given user and reads it from the hidden
            // input's value attribute.
            string tokenOf(string user)
            {
                var context = new HttpContext(new TestWorkerRequest("GET", "/"));
                signIn(user)(context);
                return AntiCsrfContext.CreateFormInputControl(context).Attributes["value"];
            }

            // The switch is global, so the finally block turns it off again and later tests are
            // not affected.
            AntiCsrfContext.EnableAntiCsrfTokenValidation = true;
            try
            {
                // The first call sends no token; the second sends a token that was made for a
                // different user. Both are refused.
                Assert.Throws<SecurityException>(() => Http.Send(Post(url, ""), signIn("alice")));
                Assert.Throws<SecurityException>(() => Http.Send(Post(url, AntiCsrfContext.TokenName + "=" + HttpUtility.UrlEncode(tokenOf("bob"))), signIn("alice")));

                // Here the token travels as a request header named TokenName instead of a form
                // field, and it is accepted.
                var accepted = Post(url, "", (AntiCsrfContext.TokenName, tokenOf("alice")));
                Http.Send(accepted, signIn("alice"));
                Assert.Equal("\"protected ran\"", accepted.ResponseText);
            }
            finally
            {
                AntiCsrfContext.EnableAntiCsrfTokenValidation = false;
            }
        }
    }
}
