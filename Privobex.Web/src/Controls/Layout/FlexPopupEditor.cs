/*
 * A div holding the main content followed by a flex button container, classed "flex-popup-editor".
 */
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Web.Controls.Layout
{
    public class FlexPopupEditor : Div
    {
        public FlexPopupEditor(object mainContent, FlexActionButtonContainer actionButtonContainer)
            : base(mainContent, actionButtonContainer)
        {
            this.Classes.Add("flex-popup-editor");
        }
    }
}
