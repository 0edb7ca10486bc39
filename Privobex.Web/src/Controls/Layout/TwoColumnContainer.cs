/*
 * Holds two elements as the left and right children of a div with the two-column-container class,
 * added in that order.
 */
using System;
using System.Web.UI;
using Privobex.PrivobexLib.Util;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.DP;
using Privobex.Web.Rendering;

namespace Privobex.Web.Controls.Layout
{
    public class TwoColumnContainer : Div
    {
        /// <summary>
        /// Defaults to two empty Div elements.
        /// </summary>
        public TwoColumnContainer()
            : this(new Div(), new Div())
        {
        }

        public TwoColumnContainer(Element left, Element right)
        {
            // Both elements are required; a null argument throws before any child is added.
            if (left == null)
                throw new ArgumentNullException("left");

            if (right == null)
                throw new ArgumentNullException("right");

            this.Left = left;
            this.Right = right;

            this.Controls.Add(this.Left);
            this.Controls.Add(this.Right);
        }

        /// <summary>
        /// Left and Right are set only in the constructor, because their setters are private.
        /// </summary>
        public Element Left { get; private set; }
        public Element Right { get; private set; }

        protected override void Initialize()
        {
            base.Initialize();

            // The class is added after base.Initialize, after anything the base initialization
            // sets.
            this.Classes.Add("two-column-container");
        }
    }
}
