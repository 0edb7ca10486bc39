using System.Collections;
using System.Web.UI;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Web.Controls.Layout
{
    /// <summary>
    /// A small list designed to act as a Breadcrumb.
    /// </summary>
    public sealed class Breadcrumb : Ul, IEnumerable
    {
        /// <summary>
        /// Initializes a new instance of the Breadcrumb class.
        /// </summary>
        public Breadcrumb()
        {
            this.Classes.Add("breadcrumb");
        }
        /// <summary>
        /// Initializes a new instance of the Breadcrumb class.
        /// </summary>
        /// <param name="listItems">List items to initialze the breadcrumb with.</param>
        public Breadcrumb(params Li[] listItems)
            : base(listItems)
        {
            this.Classes.Add("breadcrumb");
        }
        /// <summary>
        /// Initializes a new instance of the Breadcrumb class.
        /// </summary>
        /// <param name="listItems">List items to initialze the breadcrumb with.</param>
        public Breadcrumb(System.Collections.Generic.IEnumerable<Li> listItems)
            : base(listItems)
        {
            this.Classes.Add("breadcrumb");
        }

        /// <summary>
        /// Adds an hyperlink to the breadcrumb.
        /// </summary>
        /// <param name="name">Hyperlink's text.</param>
        /// <param name="href">Hyperlink's URL.</param>
        public void Add(string name, string href)
        {
            // Each entry is a list item holding a link, added at the end in call order.
            this.Controls.Add(new Li(new A(name) { Href = href}));
        }

        /// <summary>
        /// Enumerates the child controls, which may include items that were not added through Add.
        /// </summary>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.Controls.GetEnumerator();
        }
    }
}
