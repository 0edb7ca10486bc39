using System.Web;

namespace Privobex.Web
{
    /// <summary>
    /// Carries the request's HttpContext in the logical call context (see AsyncHandlerWrapper).
    /// </summary>
    public sealed class CallContextWrapper
    {
        public CallContextWrapper(HttpContext context)
        {
            this.Context = context;
        }

        public HttpContext Context { get; }
    }
}
