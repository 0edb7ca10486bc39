/*
 * Maps URLs under a fixed prefix to methods marked with AjaxMethodAttribute and builds a handler
 * for them. The first three path segments after the prefix are unescaped into an assembly name, a
 * type name and a method name; the assembly is loaded and the type resolved, and colon-separated
 * names close a generic type. A method taking only HttpContext becomes a sync or async delegating
 * handler, depending on whether it returns void or Task; other signatures go to
 * JsonDataHttpHandler. A URL outside the prefix returns null, and malformed or unresolvable ones
 * throw.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Web;

namespace Privobex.Web.Handlers
{
    internal sealed class DynamicDelegateHandler : Handler
    {
        /// <summary>
        /// The only instance, since the constructor is private.
        /// </summary>
        internal static readonly DynamicDelegateHandler Instance = new DynamicDelegateHandler();
        private const string BaseUrl = "/0x44/";

        private DynamicDelegateHandler()
        {
        }

        public override IHttpHandler GetHttpHandler(GetHandlerParams args)
        {
            if (!args.Url.StartsWith(BaseUrl))
                return null;

            // Example: prefix + "A/N.T/Run/" leaves "A/N.T/Run/", which is trimmed and split into
            // ["A", "N.T", "Run"]; each segment is then URL-unescaped.
            var fragments = args.Url.Substring(BaseUrl.Length).Trim('/').Split('/');

            // Segments after the third are ignored; fewer than three fall through to the throw at
            // the end.
            if (fragments.Length >= 3)
            {
                var asmName = Uri.UnescapeDataString(fragments[0]);
                var typeName = Uri.UnescapeDataString(fragments[1]);
                var methodName = Uri.UnescapeDataString(fragments[2]);

                var asm = Assembly.Load(new AssemblyName(asmName));
                Type type;
                // Example: "N.G`1:N.X" closes generic definition N.G`1 over N.X. Every type
                // argument is looked up in the same assembly, and throwOnError makes an unknown
                // name throw.
                if (typeName.Contains<char>(':'))
                {
                    var parts = typeName.Split(':');
                    type = asm.GetType(parts[0], true).MakeGenericType(
                        (from n in parts.Skip(1)
                         select asm.GetType(n, true)).ToArray()
                    );
                }
                else
                {
                    type = asm.GetType(typeName, true);
                }

                // Looks up the method by name only, so overloaded names throw
                // AmbiguousMatchException.
                var method = type.GetMethod(methodName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);

                if (method == null || !Ajax.IsActuallyStaticMethod(method))
                    throw new InvalidOperationException("Cannot find specified method.");

                var ajaxAttribute = method.GetCustomAttribute<AjaxMethodAttribute>();
                if (ajaxAttribute == null)
                    throw new InvalidOperationException("Invalid delegate URL: " + args.Url);

                var methodParameters = method.GetParameters();

                if (methodParameters.Length == 1 && methodParameters[0].ParameterType == typeof(HttpContext))
                {
                    if (method.ReturnType == typeof(void))
                    {
                        // A non-static method is bound to a fresh instance made by the type's
                        // parameterless constructor.
                        Action<HttpContext> d = method.IsStatic ? (Action<HttpContext>)Delegate.CreateDelegate(typeof(Action<HttpContext>), method) : (Action<HttpContext>)Delegate.CreateDelegate(typeof(Action<HttpContext>), Activator.CreateInstance(type), method);
                        return new DelegatingHttpHandler(d);
                    }
                    else if (method.ReturnType == typeof(Task))
                    {
                        Func<HttpContext, Task> d = method.IsStatic ? (Func<HttpContext, Task>)Delegate.CreateDelegate(typeof(Func<HttpContext, Task>), method) : (Func<HttpContext, Task>)Delegate.CreateDelegate(typeof(Func<HttpContext, Task>), Activator.CreateInstance(type), method);
                        return new DelegatingAsyncHttpHandler(d);
                    }
                    else
                    {
                        throw new InvalidOperationException("Invalid delegate URL: " + args.Url);
                    }
                }

                // Passes the attribute's anti-CSRF flag through to the JSON handler.
                return JsonDataHttpHandler.GetHandler(method, ajaxAttribute.ValidateAntiCsrfToken);
            }
            throw new InvalidOperationException("Invalid delegate URL: " + args.Url);
        }

        /// <summary>
        /// Tests Request.Path, not the url argument that GetHttpHandler checks.
        /// </summary>
        internal static bool IsDelegated(HttpContext ctx)
        {
            return ctx.Request.Path.StartsWith(BaseUrl);
        }
    }
}
