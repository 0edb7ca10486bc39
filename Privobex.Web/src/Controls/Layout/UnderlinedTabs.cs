/*
 * Builds a tab strip with the tabs and underlined classes, filled with Tab items either through
 * the constructor or through Add, which also allows collection initializer syntax.
 */
using System.Collections;
using System.Collections.Generic;
using System.Web.UI;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Web.Controls.Layout
{
    public sealed class UnderlinedTabs : Ul, IEnumerable
    {
        public UnderlinedTabs()
        {
            this.Classes.Add("tabs");
            this.Classes.Add("underlined");
        }
        public UnderlinedTabs(IEnumerable<Tab> tabs)
            : base(tabs)
        {
            this.Classes.Add("tabs");
            this.Classes.Add("underlined");
        }

        /// <summary>
        /// Appends a Tab; current marks it with current-tab.
        /// </summary>
        public void Add(string text, string href, bool current = false)
        {
            this.Controls.Add(new Tab(text, href, current));
        }
        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.Controls.GetEnumerator();
        }
    }
}
