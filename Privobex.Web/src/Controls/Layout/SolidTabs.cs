/*
 * Builds tab strips as lists of Tab items; each Tab is an Li that wraps a link and carries the
 * current-tab class when current is true.
 */
using System.Collections;
using System.Collections.Generic;
using System.Web.UI;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Web.Controls.Layout
{
    /// <summary>
    /// Tab strip with the "tabs solid" classes; supports collection initializer syntax via Add.
    /// </summary>
    public sealed class SolidTabs : Ul, IEnumerable
    {
        public SolidTabs()
        {
            // Sets the whole class string at once, whereas UnderlinedTabs adds its two classes one
            // by one.
            this.Class = "tabs solid";
        }
        public SolidTabs(IEnumerable<Tab> tabs)
            : base(tabs)
        {
            this.Class = "tabs solid";
        }

        /// <summary>
        /// Each call appends one Tab; for example, new SolidTabs { { "Home", "/", true }, { "Logs",
        /// "/logs" } } gives two tabs with the first one marked current.
        /// </summary>
        public void Add(string text, string href, bool current = false)
        {
            this.Controls.Add(new Tab(text, href, current));
        }
        /// <summary>
        /// Enumerates the child controls; this is what lets the collection initializer call Add.
        /// </summary>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.Controls.GetEnumerator();
        }
    }

    public sealed class Tab : Li
    {
        /// <summary>
        /// Builds an A from the text and href and passes it to the base constructor as the item's
        /// content.
        /// </summary>
        public Tab(string text, string href, bool current = false)
            : base(new A(text) { Href = href })
        {
            if (current)
                this.Classes.Add("current-tab");
        }
        public Tab(A a, bool current = false)
            : base(a)
        {
            if (current)
                this.Classes.Add("current-tab");
        }
    }
}
