/*
 * An anchor that adds the shared DefaultButtonClass to its classes when initialized, so each
 * derived button link carries the same styling class.
 */
namespace Privobex.Web.Controls.ButtonLinks
{
    public class ButtonLink : SimpleHtml.A
    {
        /// <summary>
        /// The default class applied to button hyperlinks.
        /// </summary>
        public static string DefaultButtonClass { get; set; } = "button";

        public ButtonLink()
        {
        }
        public ButtonLink(string href, string text)
        {
            this.Href = href;
            this.InnerText = text;
        }

        protected override void Initialize()
        {
            base.Initialize();
            // Read at Initialize, not at construction, so a change to DefaultButtonClass made
            // before then still applies.
            this.Classes.Add(ButtonLink.DefaultButtonClass);
        }
    }
}
