using System.Web;
using System.Web.UI;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Web.Controls.Layout
{
    /// <summary>
    /// Container for action buttons.
    /// </summary>
    public class ActionButtonContainer : Div
    {
        /// <summary>
        /// Initializes a new instance of the ActionButtonContainer class.
        /// </summary>
        public ActionButtonContainer()
        {
        }
        /// <summary>
        /// Initializes a new instance of the ActionButtonContainer class.
        /// </summary>
        /// <param name="content">Content to include within the container.</param>
        public ActionButtonContainer(params object[] content)
            : base(content)
        {
        }
        /// <summary>
        /// Initializes a new instance of the ActionButtonContainer class.
        /// </summary>
        /// <param name="content">Content to include within the container.</param>
        public ActionButtonContainer(object content)
            : base(content)
        {
        }

        private protected virtual string CssClass => "action-button-container";

        protected override void Initialize()
        {
            base.Initialize();
            // Inserted at index 0 so the container class comes before any classes the caller
            // added.
            this.Classes.Insert(0, this.CssClass);
        }

        /// <summary>
        /// Formatting is turned off so no whitespace goes between the inline links. It is restored
        /// in finally, even if a child throws.
        /// </summary>
        protected override void WriteInnerHtml(SlimHtmlTextWriter writer)
        {
            var oldFormatting = writer.DisableFormatting;
            try
            {
                // disable formatting within this container, because we don't want whitespace around the hyperlinks
                writer.DisableFormatting = true;
                base.WriteInnerHtml(writer);
            }
            finally
            {
                writer.DisableFormatting = oldFormatting;
            }
        }
    }
}
