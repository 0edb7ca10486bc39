/*
 * Declares a delegate type for methods that process one request, given its HttpContext.
 */
using System.Web;

namespace Privobex.Web.Handlers
{
    public delegate void ProcessRequestDelegate(HttpContext context);
}
