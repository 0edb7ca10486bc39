/*
 * Wraps banner sections in two fixed outer divs, giving div#banner-wrapper, then
 * div.content-container.banner, then the element's own div with "content" first in its classes.
 * The SlimHtmlTextWriter path (WriteHtml) and the WebForms path (Render) emit the same nesting, so
 * a change to one needs the same change in the other. Constructors that take a title put a section
 * holding an H1 of it ahead of any other sections.
 */
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Web.Controls.Layout
{
    public sealed class Banner : Element
    {
        /// <summary>
        /// Classes for the outer banner-wrapper div only; Classes applies to the innermost div.
        /// </summary>
        public ClassCollection WrapperCssClasses { get; } = new ClassCollection();

        public Banner()
            : base("div")
        {
        }
        public Banner(string titleSection)
            : base("div", new BannerSection(new H1(titleSection)))
        {
        }
        public Banner(string titleSection, params BannerSection[] content)
            : base("div", new BannerSection(new H1(titleSection)), content)
        {
        }
        public Banner(string titleSection, IEnumerable<BannerSection> content)
            : base("div", new BannerSection(new H1(titleSection)), content)
        {
        }
        public Banner(IEnumerable<BannerSection> content)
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
            // A hidden banner writes none of the wrapper divs either.
            if (!this.Visible)
                return;

            writer.WriteStartTag("div");
            writer.WriteAttribute("id", "banner-wrapper");
            writer.WriteClassAttribute(this.WrapperCssClasses);

            writer.WriteStartTag("div");
            writer.WriteAttribute("class", "content-container banner");

            base.WriteHtml(writer);

            writer.WriteEndTag();

            writer.WriteEndTag();
        }

        protected override void Render(HtmlTextWriter writer)
        {
            if (!this.Visible)
                return;

            writer.Write("<div id=\"banner-wrapper\"");
            // The class attribute is left out when the wrapper has no classes.
            if (this.WrapperCssClasses.Count > 0)
            {
                writer.Write(" class=\"");
                writer.Write(this.WrapperCssClasses);
                writer.Write('"');
            }
            writer.WriteLine('>');

            writer.Indent++;

            writer.WriteLine("<div class=\"content-container banner\">");

            writer.Indent++;

            base.Render(writer);

            writer.Indent--;

            writer.Write("</div>");

            writer.Indent--;

            writer.Write("</div>");
        }
    }
}
