/*
 * A list classed "tabs hollow" that builds Tab items through Add.
 */
using System.Collections;
using System.Collections.Generic;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Web.Controls.Layout
{
    public sealed class HollowTabs : Ul, IEnumerable
    {
        public HollowTabs()
        {
            this.Class = "tabs hollow";
        }
        public HollowTabs(IEnumerable<Tab> tabs)
            : base(tabs)
        {
            this.Class = "tabs hollow";
        }

        public void Add(string text, string href, bool current = false)
        {
            this.Controls.Add(new Tab(text, href, current));
        }

        /// <summary>
        /// Implementing IEnumerable alongside Add lets callers fill the list with collection
        /// initializers such as { { "Home", "/" } }.
        /// </summary>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.Controls.GetEnumerator();
        }
    }
}
