/*
 * A div classed "banner-section" that writes an optional encoded label ahead of its content, with
 * matching WriteHtml and WebForms Render paths.
 */
using System.Web;
using System.Web.UI;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Web.Controls.Layout
{
    public sealed class BannerSection : Element
    {
        public BannerSection()
            : base("div")
        {
        }
        public BannerSection(params object[] content)
            : base("div", content)
        {
        }
        public BannerSection(object content)
            : base("div", content)
        {
        }
        /// <summary>
        /// Overload resolution prefers string over object, so new BannerSection("text") sets the
        /// label rather than adding content, and a leading string argument always becomes the
        /// label.
        /// </summary>
        public BannerSection(string label)
            : base("div")
        {
            this.Label = label;
        }
        public BannerSection(string label, params object[] content)
            : base("div", content)
        {
            this.Label = label;
        }
        public BannerSection(string label, object content)
            : base("div", content)
        {
            this.Label = label;
        }

        public string Label { get; set; }

        protected override void Initialize()
        {
            base.Initialize();
            this.Classes.Insert(0, "banner-section");
        }

        protected override void WriteInnerHtml(SlimHtmlTextWriter writer)
        {
            // A null or empty Label writes no label element at all.
            if (!string.IsNullOrEmpty(this.Label))
            {
                writer.WriteStartTag("label");
                writer.WriteEncodedText(this.Label);
                writer.WriteEndTag();
            }

            base.WriteInnerHtml(writer);
        }
        protected override void RenderChildren(HtmlTextWriter writer)
        {
            // Kept in step with WriteInnerHtml, so that both render paths put the label first.
            if (!string.IsNullOrEmpty(this.Label))
            {
                writer.Write("<label>");
                writer.WriteEncodedText(this.Label);
                writer.WriteLine("</label>");
            }

            base.RenderChildren(writer);
        }
    }
}
