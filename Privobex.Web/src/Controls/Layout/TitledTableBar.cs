/*
 * Holds a title string and writes it as an h2 heading. When the bar has child controls, they are
 * wrapped in a div with class "controls"; with none, that div is left out. WriteHtml and Render
 * build the same structure for their two writer types. Implicit conversions let a plain string
 * stand where a bar is expected, and a bar stand where a string is expected.
 */
using System.Web.UI;

namespace Privobex.Web.Controls.Layout
{
    public class TitledTableBar : Element
    {
        public string TitleText { get; }

        public TitledTableBar(string titleText)
            :base("uninclused")
        {
            this.TitleText = titleText;
        }
        public TitledTableBar(string titleText, params object[] content)
            : base("uninclused", content)
        {
            this.TitleText = titleText;
        }
        public TitledTableBar(string titleText, object content)
            : base("uninclused", content)
        {
            this.TitleText = titleText;
        }

        public static implicit operator string(TitledTableBar from)
        {
            // A null bar converts to a null string instead of throwing.
            return from?.TitleText;
        }
        public static implicit operator TitledTableBar(string titleText)
        {
            // For example, passing "Users" where a bar is expected creates a bar with no children,
            // so only the heading is written.
            return new TitledTableBar(titleText);
        }

        public override void WriteHtml(Privobex.Web.SlimHtmlTextWriter writer)
        {
            writer.WriteStartTag("h2");
            // The title is encoded, so markup characters in it show up as text.
            writer.WriteEncodedText(this.TitleText);
            writer.WriteEndTag();

            if (this.Controls.Count > 0)
            {
                writer.WriteStartTag("div");
                writer.WriteAttribute("class", "controls");
                WriteInnerHtml(writer);
                writer.WriteEndTag();
            }
        }

        protected override void Render(HtmlTextWriter writer)
        {
            writer.Write("<h2>");
            writer.WriteEncodedText(this.TitleText);
            writer.WriteLine("</h2>");

            if (this.Controls.Count > 0)
            {
                writer.WriteLine("<div class=\"controls\">");
                // Indent is raised while the children render and lowered afterwards, so the
                // closing div returns to the outer level.
                writer.Indent++;
                RenderChildren(writer);
                writer.Indent--;
                writer.WriteLine("</div>");
            }
        }
    }
}
