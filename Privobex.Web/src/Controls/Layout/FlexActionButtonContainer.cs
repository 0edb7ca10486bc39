/*
 * An action button container whose base Initialize puts "flex-action-button-container" first in
 * its classes instead of "action-button-container", through the overridden CssClass.
 */
using System.Web;
using System.Web.UI;

namespace Privobex.Web.Controls.Layout
{
    public class FlexActionButtonContainer : ActionButtonContainer
    {
        public FlexActionButtonContainer()
        {
        }
        public FlexActionButtonContainer(params object[] content) :
            base(content)
        {
        }
        public FlexActionButtonContainer(object content) :
            base(content)
        {
        }

        private protected override string CssClass => "flex-action-button-container";
    }
}
