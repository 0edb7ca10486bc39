/*
 * Serves the API methods listed in ApiMethodInfo.Methods over HTTP as JSON. A path of the form
 * /api/json/{name} picks a method. Its arguments are gathered from the query string, the form
 * fields and an optional JSON object body, converted to each parameter's type, and passed to the
 * method. The result is serialized back as JSON, with YNIndicator values written as booleans. A
 * path that doesn't match that pattern gets an HTML reference page built from the same method map.
 * Bad input surfaces as an HttpException with status 400 or 404.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;
using System.Web.UI;
using Privobex.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Privobex.Web.Handlers.Api
{
    /// <summary>
    /// Provides an endpoint that can be used to view and interact with native API methods.
    /// </summary>
    public abstract class JsonApiHandlerBase : ApiKeySecuredHandler
    {
        /// <summary>
        /// Matches exactly one path segment after /api/json/, with an optional trailing slash, and
        /// captures it as group 1. "/api/json/GetThing/" captures "GetThing", while "/api/json" or
        /// "/api/json/a/b" does not match and gets the help page.
        /// </summary>
        private static readonly LazyRegex UrlRegex = new LazyRegex(@"^/api/json/(?<1>[^/]+)/?$", RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.Compiled | RegexOptions.CultureInvariant);

        protected const string RootPath = "/api/json";

        protected override bool AllowGZip => true;

        /// <summary>
        /// The order of steps matters. The verb and key checks come before routing. Query values
        /// are collected before form values, which come before JSON body values, so a later source
        /// replaces an earlier one for the same parameter.
        /// </summary>
        protected override async Task ProcessRequestInternalAsync(HttpContext context, LoggedResponseStream output, WrappedApiKey apiKey)
        {
            EnsureMethod(context, "GET", "POST");
            // The key is checked before the path is matched, so a help-page request goes through
            // the same check.
            ValidateKey(apiKey.Key);

            var match = UrlRegex.Match(context.Request.Url.AbsolutePath);
            if (!match.Success)
            {
                DisplayHelp(context, output);
                return;
            }

            // AbsolutePath is still percent-encoded, so "Get%20Thing" becomes "Get Thing" before
            // the lookup.
            var methodName = Uri.UnescapeDataString(match.Groups[1].Value);
            var method = ApiMethodInfo.Methods.GetValueOrDefault(methodName);
            if (method == null)
                throw new HttpException(404, "There is no API method named " + methodName);

            // Keys compare case-insensitively, so "id" in the query and "ID" in the form share one
            // entry, and the form loop, running second, overwrites the query value.
            var arguments = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string key in context.Request.QueryString.Keys)
                arguments[key] = context.Request.QueryString[key];

            foreach (string key in context.Request.Form.Keys)
                arguments[key] = context.Request.Form[key];

            // The dictionary's comparer makes this removal case-insensitive, so "api_key" is
            // dropped too and never reaches the method.
            arguments.Remove("API_Key");

            var typedArguments = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

            // Keys that name no parameter are skipped silently. Matched values are stored under
            // the parameter's declared spelling, so "userid" is stored as "UserId" when the
            // parameter is declared that way.
            foreach (var raw in arguments)
            {
                var parameter = method.Parameters.FirstOrDefault(p => string.Equals(raw.Key, p.Name, StringComparison.OrdinalIgnoreCase));
                if (parameter == null)
                    continue;

                // Any conversion failure, such as "abc" for an int or bad base64 for a byte array,
                // becomes a 400 that quotes the parameter name and the converter's message.
                try
                {
                    typedArguments[parameter.Name] = CoerceString(parameter.Type, raw.Value);
                }
                catch (Exception ex)
                {
                    throw new HttpException(400, "Invalid value for \"" + parameter.Name + "\": " + ex.Message);
                }
            }

            // With no ContentType the left side is null and null > -1 is false, so the body is
            // read only when the content type contains application/json.
            if (context.Request.ContentType?.IndexOf("application/json", StringComparison.OrdinalIgnoreCase) > -1)
            {
                using (var streamReader = new ApiKeySecuredHandler.RequestInputStreamReader(context.Request.InputStream, context.Request.ContentEncoding))
                using (var reader = new JsonTextReader(streamReader))
                {
                    // The body must be a JSON object; an array or scalar root is refused with 400.
                    var root = LoadJsonBody(reader);

                    foreach (var jprop in root.Properties())
                    {
                        if (string.Equals(jprop.Name, "API_Key", StringComparison.OrdinalIgnoreCase))
                            continue;

                        var parameter = method.Parameters.FirstOrDefault(p => string.Equals(jprop.Name, p.Name, StringComparison.OrdinalIgnoreCase));
                        if (parameter == null)
                            continue;

                        try
                        {
                            // A body value overwrites any query or form value already stored for
                            // the same parameter.
                            typedArguments[parameter.Name] = CoerceProperty(parameter.Type, jprop.Value);
                        }
                        catch (Exception ex)
                        {
                            throw new HttpException(400, "Invalid value for \"" + parameter.Name + "\": " + ex.Message);
                        }
                    }
                }
            }

            object result;
            try
            {
                // Only an ArgumentException from the invocation is mapped to 400. Any other
                // exception leaves this method unchanged.
                result = method.Invoke(typedArguments);
            }
            catch (ArgumentException ex)
            {
                throw new HttpException(400, ex.Message);
            }

            // A null result writes nothing, leaving the response body empty.
            if (result != null)
            {
                context.Response.ContentType = "application/json";
                // leaveOpen is true, so disposing the writer flushes it without closing the output
                // stream passed in.
                using (var writer = new StreamWriter(output, Privobex.PrivobexLib.UTF8Encoding, 4096, true))
                {
                    // Each request builds a new serializer that has only the YN converter, so
                    // every other type uses Json.NET's default output.
                    var serializer = JsonSerializer.Create(new JsonSerializerSettings { Converters = { new YNIndicatorConverter() } });
                    serializer.Serialize(writer, result);
                    await writer.FlushAsync();
                }
            }
        }

        /// <summary>
        /// Writes a full HTML page with one section per method, sorted by name. SkipLoggingResponse
        /// keeps this page out of the response log.
        /// </summary>
        private static void DisplayHelp(HttpContext context, LoggedResponseStream output)
        {
            output.SkipLoggingResponse = true;
            context.Response.ContentType = "text/html";
            using (var sw = new StreamWriter(output, Privobex.PrivobexLib.UTF8Encoding, 4096, true))
            {
                sw.WriteLine("<!DOCTYPE html>");
                using (var writer = new SlimHtmlTextWriter(sw))
                {
                    var methods = ApiMethodInfo.Methods.Values.OrderBy(m => m.Name);
                    writer.WriteStartTag("html");
                    writer.WriteStartTag("head");
                    WriteElementString(writer, "title", "Native JSON API Reference");
                    writer.WriteStartTag("style");
                    writer.WriteAttribute("type", "text/css");
                    writer.WriteLine(".dataType { color: blue; font-family: Consolas, \"Courier New\"; }");
                    writer.WriteLine(".code { font-family: Consolas, \"Courier New\"; }");
                    writer.WriteEndTag();
                    writer.WriteEndTag();
                    writer.WriteStartTag("body");
                    WriteElementString(writer, "h1", "Native JSON API Reference");
                    foreach (var method in methods)
                    {
                        WriteMethodInfo(writer, method);
                        writer.WriteStartTag("br");
                        writer.WriteEndTag();
                    }
                    writer.WriteEndTag();
                    writer.WriteEndTag();
                }
            }
        }

        /// <summary>
        /// Renders one method in order: an h2 name, the description, a bulleted argument list, a
        /// pre block sketching the returned JSON shape, then remarks when there are any. An
        /// argument is marked optional when it has a default value or is an out parameter, and a
        /// method with no parameters shows a single "None" item.
        /// </summary>
        private static void WriteMethodInfo(SlimHtmlTextWriter writer, ApiMethodInfo apiMethod)
        {
            WriteElementString(writer, "h2", apiMethod.Name);
            WriteElementString(writer, "p", apiMethod.Description);

            writer.WriteStartTag("p");
            WriteElementString(writer, "em", "Arguments:");
            writer.WriteEndTag();

            writer.WriteStartTag("ul");
            var args = apiMethod.Parameters;
            if (args.Count > 0)
            {
                foreach (var arg in args)
                {
                    writer.WriteStartTag("li");
                    writer.WriteStartTag("span");
                    writer.WriteAttribute("class", "code");
                    writer.WriteStartTag("span");
                    writer.WriteAttribute("class", "dataType");
                    writer.WriteEncodedText(arg.FriendlyTypeName);
                    writer.WriteEndTag();
                    writer.Write(' ');
                    writer.WriteEncodedText(arg.Name);
                    if (arg.HasDefaultValue || arg.IsOut)
                    {
                        writer.Write(' ');
                        WriteElementString(writer, "em", "(optional)");
                    }
                    writer.WriteEndTag();
                    writer.WriteEndTag();
                }
            }
            else
            {
                WriteElementString(writer, "li", "None");
            }
            writer.WriteEndTag();

            writer.WriteStartTag("p");
            WriteElementString(writer, "em", "Returns:");
            writer.WriteEndTag();
            writer.WriteStartTag("pre");
            writer.WriteAttribute("class", "code");
            // Row shows the properties of the CLR return type as one object. Table shows its first
            // generic argument inside brackets, one level in. Set shows each property of the
            // return type as an array of its element type. OutParameter shows the type of the
            // first out parameter.
            switch (apiMethod.ReturnType)
            {
                case ApiMethodReturnType.Void:
                    writer.Write(FormatDataType(typeof(void)));
                    break;

                case ApiMethodReturnType.Row:
                    WriteType(writer, apiMethod.Method.ReturnType, 0);
                    break;

                case ApiMethodReturnType.Table:
                    writer.WriteLine('[');
                    WriteType(writer, apiMethod.Method.ReturnType.GetGenericArguments()[0], 1);
                    writer.WriteLine(']');
                    break;

                case ApiMethodReturnType.Set:
                    WriteMultiType(writer, apiMethod.Method.ReturnType, 0);
                    break;

                case ApiMethodReturnType.OutParameter:
                    writer.Write(FormatDataType(apiMethod.Parameters.First(p => p.IsOut).Type));
                    break;
            }
            writer.WriteEndTag();

            if (!string.IsNullOrWhiteSpace(apiMethod.Remarks))
            {
                writer.WriteStartTag("p");
                WriteElementString(writer, "em", "Remarks:");
                writer.WriteEndTag();
                writer.WriteStartTag("p");
                bool isFirstLine = true;
                bool isInCode = false;
                // Lines starting with a tab form code blocks: consecutive tabbed lines share one
                // pre, lose the tab and are joined by newlines, while other lines are joined with
                // br. "Call it\n\tfoo()\n\tbar()\nDone" renders as "Call it", then a pre holding
                // foo() and bar() on two lines, then "Done".
                foreach (var line in Regex.Split(apiMethod.Remarks, @"\r?\n"))
                {
                    if (line.StartsWith("\t"))
                    {
                        if (!isInCode)
                        {
                            writer.Write("<pre class=\"code\">");
                            isInCode = true;
                            // isFirstLine is reset whenever a pre opens or closes, so no newline
                            // or br is written right beside it.
                            isFirstLine = true;
                        }
                        if (!isFirstLine)
                            writer.Write(Environment.NewLine);

                        writer.Write(HttpUtility.HtmlEncode(line.Substring(1)));
                    }
                    else
                    {
                        if (isInCode)
                        {
                            writer.Write("</pre>");
                            isInCode = false;
                            isFirstLine = true;
                        }
                        if (!isFirstLine)
                            writer.Write("<br/>");

                        writer.WriteEncodedText(line);
                    }
                    isFirstLine = false;
                }
                if (isInCode)
                    writer.Write("</pre>");

                writer.WriteEndTag();
            }
        }
        /// <summary>
        /// Converts one query or form string, unwrapping Nullable&lt;T&gt; first. A YNIndicator is
        /// tried with YNIndicator.TryParse and then with bool.TryParse, which accepts true or false
        /// in any letter case. A byte array is read as base64.
        /// </summary>
        private static object CoerceString(Type targetType, string value)
        {
            Type actualType = Nullable.GetUnderlyingType(targetType) ?? targetType;
            if (actualType == typeof(YNIndicator))
            {
                var yn = YNIndicator.TryParse(value);
                if (yn != null)
                    return yn.Value;

                bool b;
                if (bool.TryParse(value, out b))
                    return new YNIndicator(b);

                throw new ArgumentException("Value must be Y, N, true, or false.");
            }
            if (actualType == typeof(byte[]))
                return Convert.FromBase64String(value);

            // Convert.ChangeType parses with the current culture and has no empty-string case, so
            // "" for an int or int? parameter throws and becomes a 400 rather than null.
            return Convert.ChangeType(value, actualType);
        }
        /// <summary>
        /// Converts one JSON body token. A missing or JSON null value is allowed only for reference
        /// types and Nullable&lt;T&gt; targets, where the unwrapped type differs from the declared
        /// one: int? yields null, while int throws. A YNIndicator takes a JSON boolean directly,
        /// and otherwise the token's string must pass YNIndicator.TryParse, with no bool.TryParse
        /// fallback.
        /// </summary>
        private static object CoerceProperty(Type targetType, JToken value)
        {
            Type actualType = Nullable.GetUnderlyingType(targetType) ?? targetType;
            if (value == null || value.Type == JTokenType.Null)
            {
                if (actualType.IsClass || actualType != targetType)
                    return null;

                throw new ArgumentException("Value cannot be null.");
            }
            if (actualType == typeof(YNIndicator))
            {
                bool? b = value.Type == JTokenType.Boolean ? (bool?)value : null;
                if (b != null)
                    return new YNIndicator(b.Value);

                var yn = YNIndicator.TryParse((string)value);
                if (yn == null)
                    throw new ArgumentException("Value must be Y, N, true, or false.");

                return yn.GetValueOrDefault();
            }

            return Convert.ChangeType(value, actualType);
        }
        /// <summary>
        /// Writes a JSON-like sketch between braces at the given depth, with one line per public
        /// property: "Name": followed by FormatDataType's span markup. Property names are written
        /// as they are.
        /// </summary>
        private static void WriteType(TextWriter writer, Type type, int tabs)
        {
            WriteTabs(writer, tabs);
            writer.WriteLine('{');
            foreach (var p in type.GetProperties())
            {
                WriteTabs(writer, tabs + 1);
                writer.WriteLine("\"" + p.Name + "\": " + FormatDataType(p.PropertyType));
            }
            WriteTabs(writer, tabs);
            writer.WriteLine('}');
        }
        /// <summary>
        /// Layout for Set results: each public property becomes an array holding WriteType's sketch
        /// of its first generic argument, two levels deeper than the outer braces.
        /// </summary>
        private static void WriteMultiType(TextWriter writer, Type type, int tabs)
        {
            WriteTabs(writer, tabs);
            writer.WriteLine('{');
            foreach (var p in type.GetProperties())
            {
                WriteTabs(writer, tabs + 1);
                writer.WriteLine("\"" + p.Name + "\": [");
                WriteType(writer, p.PropertyType.GetGenericArguments()[0], tabs + 2);
                WriteTabs(writer, tabs + 1);
                writer.WriteLine(']');
            }
            WriteTabs(writer, tabs);
            writer.WriteLine('}');
        }
        /// <summary>
        /// Returns HTML, so callers write it raw. Nullable&lt;T&gt; shows as its underlying type,
        /// so int? appears as Int32.
        /// </summary>
        private static string FormatDataType(Type type)
        {
            return "<span class=\"dataType\">" + HttpUtility.HtmlEncode((Nullable.GetUnderlyingType(type) ?? type).Name) + "</span>";
        }
        private static void WriteElementString(SlimHtmlTextWriter writer, string tagName, string value)
        {
            writer.WriteStartTag(tagName);
            writer.WriteEncodedText(value ?? string.Empty);
            writer.WriteEndTag();
        }
        /// <summary>
        /// Each level is two spaces.
        /// </summary>
        private static void WriteTabs(TextWriter writer, int count)
        {
            for (int i = 0; i < count; i++)
                writer.Write("  ");
        }

        /// <summary>
        /// Used only for writing results. A boxed YNIndicator is written as JSON true or false
        /// through its bool conversion, and anything else as JSON null. Reading throws.
        /// </summary>
        private sealed class YNIndicatorConverter : JsonConverter
        {
            public override bool CanConvert(Type objectType)
            {
                return objectType == typeof(YNIndicator) || objectType == typeof(YNIndicator?);
            }
            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                throw new NotSupportedException();
            }
            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                if (value is YNIndicator)
                    writer.WriteValue((bool)((YNIndicator)value));
                else
                    writer.WriteNull();
            }
        }
    }
}
