using System.Web.UI;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Rendering;

namespace Privobex.Web.DP
{
    /// <summary>
    /// Status shown by an indicator; Success is 0 and the default.
    /// </summary>
    public enum DpStatusType
    {
        Success,
        NotApplicable,
        Pending,
        Loading,
        Warning,
        Failed
    }
}
