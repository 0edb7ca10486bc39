/*
 * Enumerates the kinds of info box; unlike InfoBlockType, None comes last, so the default value 0
 * is Info.
 */
namespace Privobex.Web.Controls
{
    public enum InfoBoxType
    {
        Info,
        Warning,
        Error,
        Success,
        None
    }
}
