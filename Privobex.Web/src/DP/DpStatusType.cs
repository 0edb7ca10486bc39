/*
 * Lists status values from Success to Failed; Success is 0, the default.
 */
using System.Web.UI;

namespace Privobex.Web.DP
{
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
