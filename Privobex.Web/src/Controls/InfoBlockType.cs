/*
 * Enumerates the kinds of info block; None comes first, so the default value 0 is None.
 */
using System.Web.UI;
using Privobex.Web.ClientResources;

namespace Privobex.Web.Controls
{
    public enum InfoBlockType
    {
        None,
        Info,
        Warning,
        Error,
        Success,
        Drifted,
        Pending,
        Executing,
        Unknown
    }
}
