/*
 * Writes a heading of level HeadingLevel with the encoded HeadingText, followed, only when child
 * controls exist, by a div.controls holding them. Both write paths replace the base output, so the
 * tag name passed to the base constructor is never emitted.
 */
using System;
using System.Web;
using System.Web.UI;

namespace Privobex.Web.Controls.Layout
{
    public sealed class TitledContainerHeading : Element
    {
        /// <summary>
        /// Defaults to 2, giving an h2; the tag name is computed on each write, so a change made
        /// before rendering takes effect.
        /// </summary>
        public int HeadingLevel { get; set; } = 2;
        public TitledContainerHeading(string heading)
            : base("uninclused")
        {
            if (heading == null)
                throw new ArgumentNullException(nameof(heading));

            this.HeadingText = heading;
        }
        public TitledContainerHeading(string heading, object content)
            : base("uninclused", content)
        {
            if (heading == null)
                throw new ArgumentNullException(nameof(heading));

            this.HeadingText = heading;
        }
        public TitledContainerHeading(string heading, params object[] content)
            : base("uninclused", content)
        {
            if (heading == null)
                throw new ArgumentNullException(nameof(heading));

            this.HeadingText = heading;
        }

        public string HeadingText { get; }

        /// <summary>
        /// For example, HeadingLevel 3 yields "h3", which Render uses for both the start and the
        /// end tag.
        /// </summary>
        private string tag => "h" + this.HeadingLevel.ToString();

        public override void WriteHtml(SlimHtmlTextWriter writer)
        {
            writer.WriteStartTag(tag);
            writer.WriteEncodedText(this.HeadingText);
            writer.WriteEndTag();
            // With no children, the controls div is left out entirely.
            if (this.Controls.Count > 0)
            {
                writer.WriteStartTag("div");
                writer.WriteAttribute("class", "controls");
                this.WriteInnerHtml(writer);
                writer.WriteEndTag();
            }
        }
        protected override void Render(HtmlTextWriter writer)
        {
            writer.Write("<" + tag + ">");
            writer.WriteEncodedText(this.HeadingText);
            writer.WriteLine("</" + tag + ">");
            if (this.Controls.Count > 0)
            {
                writer.WriteLine("<div class=\"controls\">");
                writer.Indent++;
                this.RenderChildren(writer);
                writer.Indent--;
                writer.WriteLine("</div>");
            }
        }
    }
}
