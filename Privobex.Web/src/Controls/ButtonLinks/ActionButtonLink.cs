/*
 * Renders an anchor that posts an action. When an ActionHandler is set, Initialize first lets the
 * base add the button class, then points the href at the handler's NavigateUrl and sets onclick to
 * the script from BuildActionPostAttribute. The close-related properties are not read within this
 * class.
 */
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using Privobex.Web.ClientResources;

namespace Privobex.Web.Controls.ButtonLinks
{
    public sealed class ActionButtonLink : ButtonLink, IActionPoster
    {
        public ActionButtonLink()
        {
        }
        public ActionButtonLink(ActionHandlerDirective actionHandler, string text)
        {
            this.ActionHandler = actionHandler;
            this.InnerText = text;
        }

        public bool RefreshOnClose { get; set; }
        public string RedirectToOnClose { get; set; }
        public PartialRenderDirective UpdateOnClose { get; set; }
        public ActionHandlerDirective ActionHandler { get; set; }
        public string ConfirmationMessage { get; set; }

        /// <summary>
        /// Declares the single client resource associated with this link.
        /// </summary>
        protected override IEnumerable<ClientResource> GetClientResources() => new[] { ValdeTorCR.inedojq_actionhyperlink };
        protected override void Initialize()
        {
            base.Initialize();

            // Without a handler, the link keeps whatever Href it was given and gets no onclick.
            if (this.ActionHandler != null)
            {
                this.Href = this.ActionHandler.NavigateUrl;
                this.Attributes["onclick"] = this.BuildActionPostAttribute();
            }
        }
    }
}
