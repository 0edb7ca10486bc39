/*
 * Turns a button link into a window.open call built from its Href, target and window-feature
 * settings. The call returns false, so the click does not also follow the link in the current
 * window.
 */
using System.Text;
using System.Web;

namespace Privobex.Web.Controls.ButtonLinks
{
    public class PopupButtonLink : ButtonLink
    {
        public bool PopupWindowResizable { get; set; } = true;
        public bool PopupWindowScrollBars { get; set; } = true;
        public string PopupWindowTarget { get; set; } = "_blank";

        public int WindowWidth { get; set; } = 640;
        public int WindowHeight { get; set; } = 480;

        public PopupButtonLink()
        {
        }

        public bool AutoSizePopupToScreenWidth { get; set; }

        protected override void Initialize()
        {
            base.Initialize();

            var paramtext = new StringBuilder();

            // The Href is JavaScript-string-encoded so that quotes in the URL cannot end the
            // literal.
            paramtext.AppendFormat("'{0}', ", HttpUtility.JavaScriptStringEncode(this.Href));
            // An empty PopupWindowTarget is falsy in JavaScript, so the browser falls back to
            // _blank.
            paramtext.AppendFormat("'{0}' || '_blank', ", this.PopupWindowTarget);
            // With the defaults this yields
            // 'width=640,height=480,...,scrollbars=yes,...,resizable=yes'. With
            // AutoSizePopupToScreenWidth, each size value closes and reopens the JavaScript
            // string, so on a 1920-pixel-wide screen it becomes width=1536.
            paramtext.AppendFormat("'width={0},height={1},toolbar=no,menubar=no,scrollbars={2},location=no,status=no,resizable={3}'",
                AutoSizePopupToScreenWidth ? "' + 0.8 * screen.width + '" : WindowWidth.ToString(),
                AutoSizePopupToScreenWidth ? "' + 0.8 * screen.height + '" : WindowHeight.ToString(),
                this.PopupWindowScrollBars ? "yes" : "no",
                this.PopupWindowResizable ? "yes" : "no");

            this.Attributes["onclick"] = $"window.open({paramtext});return false;";
        }
    }
}
