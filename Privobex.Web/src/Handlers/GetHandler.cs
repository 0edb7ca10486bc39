/*
 * Defines one delegate signature that maps a GetHandlerParams argument to a string result.
 */
namespace Privobex.Web.Handlers
{
    public delegate string SearchDelegate(GetHandlerParams args);
}
