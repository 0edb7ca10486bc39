/*
 * Builds an onclick script that closes the page it sits on. Inside a framed dialog it tears down
 * the dialog's iframe in the parent; otherwise it closes the browser window, optionally reloading
 * the opener first.
 */
using System.Text;

namespace Privobex.Web.Controls.ButtonLinks
{
    public class CloseModalButtonLink : ButtonLink
    {
        public CloseModalButtonLink()
        {
        }
        public CloseModalButtonLink(string text)
        {
            this.InnerText = text;
        }

        public bool TriggerRefresh { get; set; }

        protected override void Initialize()
        {
            // C# prints bool as True or False, which are not JavaScript literals, so the flag is
            // written in lowercase.
            static string formatBool(bool b) => b ? "true" : "false";

            base.Initialize();
            var onclick = new StringBuilder();
            // window.name is joined into the selector in the browser, and the unbraced if guards
            // only the next line, the iframe teardown.
            onclick.AppendLine("if (parent.jQuery && parent.jQuery.fn.inedojq_frameddialog && parent.jQuery('iframe[name=\"' + window.name + '\"]').length)");
            onclick.AppendLine("parent.jQuery('iframe[name=\"' + window.name + '\"]').trigger('dialogclose',{refreshOnClose:" + formatBool(this.TriggerRefresh) + "}).attr('src','about:blank').remove();");
            onclick.AppendLine("else{");
            // Only the window fallback reloads the opener; in the dialog case the flag travels as
            // refreshOnClose in the dialogclose event.
            if (this.TriggerRefresh)
                onclick.AppendLine("window.opener.location.reload(true);");
            onclick.AppendLine("window.close();");
            onclick.AppendLine("}");
            this.Attributes["onclick"] = onclick.ToString();
        }
    }



}
