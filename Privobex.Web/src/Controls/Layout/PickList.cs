/*
 * Builds a pick list: an unordered list with the item-pick-list class whose items each render as a
 * link holding an h3 title and a p description. PickListItem writes its markup through a
 * SlimHtmlTextWriter wrapped around the page's HtmlTextWriter, and it does so from RenderChildren,
 * so any child controls an Li would normally render are not written.
 */
using System.Collections.Generic;
using System.Web.UI;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Rendering;

namespace Privobex.Web.Controls.Layout
{
    public class PickListItem : Li
    {
        public string Href { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string IconUrl { get; set; }
        public bool NavigateParent { get; set; }

        public PickListItem(string href, string title, string description)
        {
            this.Href = href;
            this.Title = title;
            this.Description = description;
        }

        protected override void WriteInnerHtml(SlimHtmlTextWriter writer)
        {
            writer.WriteStartTag("a");
            writer.WriteAttribute("href", this.Href);
            writer.WriteAttribute("title", this.Title);
            // With NavigateParent set, target _top opens the link in the top-level window instead
            // of the current frame.
            if (this.NavigateParent)
            {
                writer.WriteAttribute("target", "_top");
            }

            writer.WriteStartTag("h3");
            writer.WriteEncodedText(this.Title);
            writer.WriteEndTag();

            writer.WriteStartTag("p");
            writer.WriteEncodedText(this.Description);
            writer.WriteEndTag();

            // This last WriteEndTag closes the a element; the h3 and the p were already closed in
            // turn.
            writer.WriteEndTag();
        }
        protected override void RenderChildren(HtmlTextWriter writer)
        {
            // Passing writer.Indent keeps the wrapper at the page's current indentation, and the
            // using block disposes the wrapper once the item is written.
            using (var htmlWriter = new SlimHtmlTextWriter(writer, writer.Indent))
            {
                this.WriteInnerHtml(htmlWriter);
            }
        }
    }

    public class PickList : Ul
    {
        public PickList()
            : base()
        {
        }

        public PickList(IEnumerable<PickListItem> listItems)
            : base(listItems)
        {
        }

        /// <summary>
        /// A new wrapper is built on each read, taking this list as its argument.
        /// </summary>
        public ControlCollectionWrapper<PickListItem> Items => new ControlCollectionWrapper<PickListItem>(this);

        protected override void Initialize()
        {
            base.Initialize();

            // Inserting at index 0 puts item-pick-list ahead of any class already present; for
            // example, Classes ["wide"] becomes ["item-pick-list", "wide"].
            this.Classes.Insert(0, "item-pick-list");
        }
    }
}
