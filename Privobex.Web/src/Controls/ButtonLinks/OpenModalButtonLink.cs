/*
 * A button link whose onclick comes from BuildOnClickAttribute, set in Initialize after the button
 * class is added. The size, resize and close settings are not read in this class itself.
 */
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using Privobex.Web.ClientResources;

namespace Privobex.Web.Controls.ButtonLinks
{
    public class OpenModalButtonLink : ButtonLink, IModalOpener
    {
        /// <summary>
        /// Defaults to a directive with Data "no-data" and a null Target, not to null.
        /// </summary>
        public PartialRenderDirective UpdateOnClose { get; set; } = new PartialRenderDirective { Data = "no-data", Target = null };
        public OpenModalButtonLink()
        {
        }
        public OpenModalButtonLink(string href, string text)
            : base(href, text)
        {
        }

        public int ModalWidth { get; set; }
        public int ModalHeight { get; set; }
        public bool Resizable { get; set; }
        public bool RefreshOnClose { get; set; }
        public string RedirectToOnClose { get; set; }

        protected override IEnumerable<ClientResource> GetClientResources() => new[] { ValdeTorCR.inedojq_frameddialog };
        protected override void Initialize()
        {
            base.Initialize();
            this.Attributes["onclick"] = this.BuildOnClickAttribute();
        }
    }
}
