using System.Reflection;
using System.Web;
using Privobex.Web.DP;

namespace Privobex.Web.Handlers
{
    /// <summary>
    /// Handler that stands for a single method.
    /// </summary>
    public interface IDelegatingHttpHandler : IHttpHandler
    {
        /// <summary>
        /// Gets the method represented by the handler.
        /// </summary>
        MethodInfo Method { get; }
    }
}
