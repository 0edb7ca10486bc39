/*
 * Redirect kinds whose values are the HTTP status codes 301 and 307; None is 0.
 */
namespace Privobex.Web.PageFree
{
    public enum RedirectType
    {
        None,
        Permanent = 301,
        Temporary = 307
    }
}
