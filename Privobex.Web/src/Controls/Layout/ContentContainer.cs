/*
 * Wraps the element's own div, with "content" first in its classes, inside an outer
 * div.content-container. WriteHtml serves the SlimHtmlTextWriter path and Render the WebForms
 * path, and both produce the same nesting.
 */
using System.Web;
using System.Web.UI;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Web.Controls.Layout
{
    public sealed class ContentContainer : Element
    {
        public ContentContainer()
            : base("div")
        {

        }
        public ContentContainer(object content)
            : base("div", content)
        {

        }
        public ContentContainer(params object[] content)
            : base("div", content)
        {

        }

        protected override void Initialize()
        {
            base.Initialize();
            // Inserted at index 0 so "content" comes before any classes set by callers.
            this.Classes.Insert(0, "content");
        }

        public override void WriteHtml(SlimHtmlTextWriter writer)
        {
            // When the container is hidden, the outer wrapper is skipped too, so nothing is
            // written.
            if (!this.Visible)
                return;

            writer.WriteStartTag("div");
            writer.WriteAttribute("class", "content-container");
            base.WriteHtml(writer);
            writer.WriteEndTag();
        }
        protected override void Render(HtmlTextWriter writer)
        {
            if (!this.Visible)
                return;

            writer.WriteLine("<div class=\"content-container\">");
            writer.Indent++;

            base.Render(writer);

            writer.Indent--;
            writer.WriteLine("</div>");
        }
    }
}
