/*
 * Builds a container div that holds a title bar followed by a styled table. Each constructor adds
 * the bar and then the table as child controls and keeps references to both. Both rendering paths,
 * the slim writer and the HtmlTextWriter, write the bar first and the table second.
 */
using System.Web.UI;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Web.Controls.Layout
{
    public class TitledTable : Div
    {
        private TitledTableBar titleBar;
        private StyledTable table;

        public TitledTable(TitledTableBar bar)
        {
            this.titleBar = bar;
            this.table = new StyledTable();
            this.Controls.Add(bar);
            this.Controls.Add(this.table);
        }
        public TitledTable(TitledTableBar bar, object content)
            :base(content)
        {
            this.titleBar = bar;
            // The same content object goes to both the base Div and the new table.
            this.table = new StyledTable(content);
            this.Controls.Add(bar);
            this.Controls.Add(this.table);
        }
        public TitledTable(TitledTableBar bar, params object[] content)
            :base(content)
        {
            this.titleBar = bar;
            this.table = new StyledTable(content);
            this.Controls.Add(bar);
            this.Controls.Add(this.table);
        }

        protected override void Initialize()
        {
            base.Initialize();
            // The container class is added after base initialization has run.
            this.Classes.Add("titled-table-container");
        }

        protected override void WriteInnerHtml(SlimHtmlTextWriter writer)
        {
            // Only the two stored parts are written, so any other control added to Controls is
            // skipped by this path.
            this.titleBar.WriteHtml(writer);
            this.table.WriteHtml(writer);
        }
        protected override void RenderChildren(HtmlTextWriter writer)
        {
            this.titleBar.RenderControl(writer);
            this.table.RenderControl(writer);
        }
    }
}
