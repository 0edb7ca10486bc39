/*
 * Serves AjaxMethod-marked methods that take ordinary parameters: it binds them from form and
 * query values and writes the return value as JSON. GetHandler picks AsyncHandler for Task or
 * Task<object> returns and SyncHandler otherwise. Both handlers follow the same steps: an optional
 * anti-CSRF check, an instance for non-static methods, matching request values to parameters by
 * name, the call itself, and, when there is a result, a cleared response with the result
 * serialized by Json.NET. The body is gzip-compressed when Accept-Encoding mentions gzip.
 * ExtractArguments, UnescapeText and ConvertText turn request text into argument values for both
 * handlers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;
using Privobex.Licensing;
using Privobex.Web.PageFree;
using Privobex.Web.Security;
using Newtonsoft.Json;

namespace Privobex.Web.Handlers
{
    internal static class JsonDataHttpHandler
    {
        public static IHttpHandler GetHandler(MethodInfo method, bool validateAntiCsrfToken)
        {
            // Task<object> must match exactly, since AsyncHandler casts the returned value to that
            // type.
            if (method.ReturnType == typeof(Task) || method.ReturnType == typeof(Task<object>))
            {
                return new AsyncHandler(method, validateAntiCsrfToken);
            }
            else
            {
                return new SyncHandler(method, validateAntiCsrfToken);
            }
        }

        private sealed class SyncHandler : IHttpHandler, ILicenseable, IAuthenticationRequired, IDelegatingHttpHandler
        {
            private MethodInfo method;
            private bool validateAntiCsrfToken;

            public SyncHandler(MethodInfo method, bool validateAntiCsrfToken)
            {
                this.method = method ?? throw new ArgumentNullException(nameof(method));
                this.validateAntiCsrfToken = validateAntiCsrfToken;
            }

            /// <summary>
            /// Same attribute rule as DelegatingHttpHandler, with no way to override it; it is
            /// recomputed by reflection on every read.
            /// </summary>
            public bool LicenseRequired => (this.method.GetCustomAttribute<LicenseNotRequiredAttribute>() ?? this.method.DeclaringType.GetCustomAttribute<LicenseNotRequiredAttribute>()) == null;
            public bool AuthenticationRequired => (this.method.GetCustomAttribute<AuthenticationNotRequiredAttribute>() ?? this.method.DeclaringType.GetCustomAttribute<AuthenticationNotRequiredAttribute>()) == null;


            bool IHttpHandler.IsReusable => false;
            MethodInfo IDelegatingHttpHandler.Method => this.method;

            void IHttpHandler.ProcessRequest(HttpContext context)
            {
                // Done first, before the declaring type is instantiated or any argument is read.
                if (this.validateAntiCsrfToken)
                    AntiCsrfContext.Validate(context);

                object instance = null;
                // A new instance per request, made with the type's parameterless constructor.
                if (!this.method.IsStatic)
                    instance = Activator.CreateInstance(this.method.DeclaringType);

                var methodParams = this.method.GetParameters();

                if (context.Request.ContentType == "application/json")
                {
                    throw new NotImplementedException();
                }

                // GroupJoin keeps every parameter, in declaration order, and matches request keys
                // case-insensitively; the first value wins, and form values come before query
                // values. Example: for F(int id, string name = null) with form id=5 and query
                // ID=7, the inputs are 5 and the default null. An unmatched parameter gets its
                // ParameterInfo.DefaultValue.
                object[] inputs = methodParams.GroupJoin(
                    ExtractArguments(context.Request),
                    p => p.Name,
                    a => a.Key,
                    (p, values) => values.Any() ? ConvertText(values.First().Value, p.ParameterType) : p.DefaultValue,
                    StringComparer.OrdinalIgnoreCase).ToArray();

                // Reflection wraps any exception the method throws in TargetInvocationException.
                object result = this.method.Invoke(instance, inputs);

                // Void methods write nothing here, so the response holds only what the method
                // wrote itself.
                if (this.method.ReturnType != typeof(void))
                {
                    // Drops anything the method wrote or set, so the body is only the JSON.
                    context.Response.Clear();
                    context.Response.ClearHeaders();
                    context.Response.ClearContent();

                    context.Response.ContentEncoding = Encoding.UTF8;
                    context.Response.ContentType = "application/json";

                    // A case-insensitive substring test; a missing header counts as an empty
                    // string.
                    if ((context.Request.Headers["Accept-Encoding"] ?? string.Empty).IndexOf("gzip", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        context.Response.AppendHeader("Content-Encoding", "gzip");

                        // The writer is disposed, and then zip, before the return completes; this
                        // flushes the compressed data and the gzip trailer. GZipStream is not told
                        // to leave the stream open, so disposing it also disposes the response
                        // OutputStream.
                        using (var zip = new GZipStream(context.Response.OutputStream, CompressionMode.Compress))
                        using (var writer = new StreamWriter(zip, new UTF8Encoding(false)))
                        {
                            JsonSerializer.CreateDefault().Serialize(writer, result);
                            return;
                        }
                    }

                    // Response.Output encodes with the ContentEncoding set above.
                    JsonSerializer.CreateDefault().Serialize(context.Response.Output, result);
                }
            }
        }
        /// <summary>
        /// Deriving from HttpTaskAsyncHandler lets ASP.NET await ProcessRequestAsync; binding and
        /// output work as in SyncHandler.
        /// </summary>
        private sealed class AsyncHandler : HttpTaskAsyncHandler, ILicenseable, IAuthenticationRequired, IDelegatingHttpHandler
        {
            private MethodInfo method;
            private bool validateAntiCsrfToken;

            public AsyncHandler(MethodInfo method, bool validateAntiCsrfToken)
            {
                this.method = method ?? throw new ArgumentNullException(nameof(method));
                this.validateAntiCsrfToken = validateAntiCsrfToken;
            }

            public bool LicenseRequired => (this.method.GetCustomAttribute<LicenseNotRequiredAttribute>() ?? this.method.DeclaringType.GetCustomAttribute<LicenseNotRequiredAttribute>()) == null;
            public bool AuthenticationRequired => (this.method.GetCustomAttribute<AuthenticationNotRequiredAttribute>() ?? this.method.DeclaringType.GetCustomAttribute<AuthenticationNotRequiredAttribute>()) == null;

            MethodInfo IDelegatingHttpHandler.Method => this.method;

            public override async Task ProcessRequestAsync(HttpContext context)
            {
                if (this.validateAntiCsrfToken)
                    AntiCsrfContext.Validate(context);

                object instance = null;
                if (!this.method.IsStatic)
                    instance = Activator.CreateInstance(this.method.DeclaringType);

                var methodParams = this.method.GetParameters();

                if (context.Request.ContentType == "application/json")
                {
                    throw new NotImplementedException();
                }

                object[] inputs = methodParams.GroupJoin(
                    ExtractArguments(context.Request),
                    p => p.Name,
                    a => a.Key,
                    (p, values) => values.Any() ? ConvertText(values.First().Value, p.ParameterType) : p.DefaultValue,
                    StringComparer.OrdinalIgnoreCase).ToArray();

                // Stays null for a plain Task; a Task<object> is awaited and its value is kept for
                // serialization.
                object result = null;
                if (this.method.ReturnType != typeof(Task))
                    result = await (Task<object>)this.method.Invoke(instance, inputs);
                else
                    await (Task)this.method.Invoke(instance, inputs);

                // Plain Task methods write no JSON, much like void methods in SyncHandler.
                if (this.method.ReturnType != typeof(Task))
                {
                    context.Response.Clear();
                    context.Response.ClearHeaders();
                    context.Response.ClearContent();

                    context.Response.ContentEncoding = PrivobexLib.UTF8Encoding;
                    context.Response.ContentType = "application/json";

                    if ((context.Request.Headers["Accept-Encoding"] ?? string.Empty).IndexOf("gzip", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        context.Response.AppendHeader("Content-Encoding", "gzip");

                        using (var zip = new GZipStream(context.Response.OutputStream, CompressionMode.Compress))
                        using (var writer = new StreamWriter(zip, PrivobexLib.UTF8Encoding))
                        {
                            JsonSerializer.CreateDefault().Serialize(writer, result);
                            return;
                        }
                    }

                    JsonSerializer.CreateDefault().Serialize(context.Response.Output, result);
                }
            }
        }

        /// <summary>
        /// Form pairs come first, so the parameter binding prefers a form value when the same key
        /// is also in the query string.
        /// </summary>
        private static IEnumerable<KeyValuePair<string, string>> ExtractArguments(HttpRequest request)
        {
            var formValues = from k in request.Form.AllKeys select new KeyValuePair<string, string>(k, request.Form[k]);
            var queryValues = from k in request.QueryString.AllKeys select new KeyValuePair<string, string>(k, request.QueryString[k]);

            return formValues.Concat(queryValues);
        }

        /// <summary>
        /// Matches a backslash and the one character after it, captured as group 1. Lazy defers
        /// building the compiled regex until a quoted string first needs it.
        /// </summary>
        private static readonly Lazy<Regex> StringEscapeRegex = new Lazy<Regex>(() => new Regex("\\\\(?<1>.)", RegexOptions.ExplicitCapture | RegexOptions.Compiled));

        /// <summary>
        /// Text shorter than two characters is returned as is; exactly "null" becomes null. A value
        /// quoted at both ends loses its quotes and has its escapes resolved; any other text is
        /// returned untouched.
        /// </summary>
        private static string UnescapeText(string text)
        {
            if (text == null || text.Length < 2)
                return text;

            if (text == "null")
                return null;

            if (text[0] == '"' && text[text.Length - 1] == '"')
            {
                var unquoted = text.Substring(1, text.Length - 2);
                // Per the listed cases, an escaped n or r becomes a newline or carriage return;
                // when the chain yields null, ?? keeps the escaped character itself. Example: the
                // quoted text "x\"y\n" gives x"y followed by a newline.
                return StringEscapeRegex.Value.Replace(unquoted, m => AH.Switch<string, string>(m.Groups[1].Value)
                    .Case("n", "\n")
                    .Case("r", "\r")
                    .Default(null).End()
                    ??
                    m.Groups[1].Value);
            }

            return text;
        }
        /// <summary>
        /// Strings always go through UnescapeText, even when empty. For other types, empty or null
        /// text gives null, a Nullable&lt;T&gt; is unwrapped to T, and Convert.ChangeType converts
        /// with the current culture. Example: "42" with int? gives the int 42.
        /// </summary>
        private static object ConvertText(string text, Type type)
        {
            if (type == typeof(string))
                return UnescapeText(text);

            if (string.IsNullOrEmpty(text))
                return null;

            var nullableType = Nullable.GetUnderlyingType(type);
            if (nullableType != null)
                type = nullableType;

            return Convert.ChangeType(text, type);
        }
    }
}
