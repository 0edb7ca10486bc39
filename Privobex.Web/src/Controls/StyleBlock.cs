/*
 * Emits a style element holding StyleText through WriteLine rather than WriteEncodedText. The
 * WebForms Render path wraps the given writer in a SlimHtmlTextWriter at its current indent, so
 * both paths share WriteHtml.
 */
using System.Web;
using System.Web.UI;
using Privobex.Web;

namespace Privobex.Web.Controls
{
    /// <summary>
    /// A block of CSS
    /// </summary>
    public sealed class StyleBlock : Control, ISimpleControl
    {
        public StyleBlock()
        {
        }
        public StyleBlock(string styleText)
        {
            this.StyleText = styleText;
        }

        public string StyleText { get; set; }

        public void WriteHtml(SlimHtmlTextWriter writer)
        {
            writer.WriteLine("<style type=\"text/css\">");
            writer.WriteLine(this.StyleText);
            writer.WriteLine("</style>");
        }

        protected override void Render(HtmlTextWriter writer)
        {
            using (var w = new SlimHtmlTextWriter(writer, writer.Indent))
                this.WriteHtml(w);
        }
    }
}
