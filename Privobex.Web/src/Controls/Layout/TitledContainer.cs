/*
 * A div whose first child is always a TitledContainerHeading, followed by any content given to the
 * constructor. It gains the "titled-container" class at Initialize. The string overloads build the
 * heading from the text, while the others take a prepared heading.
 */
using System;
using System.Web;
using System.Web.UI;

namespace Privobex.Web.Controls.Layout
{
    public sealed class TitledContainer : SimpleHtml.Div
    {
        public TitledContainer(string heading)
        {
            if (heading == null)
                throw new ArgumentNullException(nameof(heading));

            this.Heading = new TitledContainerHeading(heading);
            // AddAt(0) places the heading ahead of any content the base constructor has already
            // added.
            this.Controls.AddAt(0, this.Heading);
        }
        /// <summary>
        /// The base constructor runs before the null check, so the content is added even when this
        /// constructor then throws.
        /// </summary>
        public TitledContainer(string heading, object content)
            : base(content)
        {
            if (heading == null)
                throw new ArgumentNullException(nameof(heading));

            this.Heading = new TitledContainerHeading(heading);
            this.Controls.AddAt(0, this.Heading);
        }
        public TitledContainer(string heading, params object[] content)
            : base(content)
        {
            if (heading == null)
                throw new ArgumentNullException(nameof(heading));

            this.Heading = new TitledContainerHeading(heading);
            this.Controls.AddAt(0, this.Heading);
        }
        public TitledContainer(TitledContainerHeading heading)
        {
            if (heading == null)
                throw new ArgumentNullException(nameof(heading));

            this.Heading = heading;
            this.Controls.AddAt(0, this.Heading);
        }
        public TitledContainer(TitledContainerHeading heading, object content)
            : base(content)
        {
            if (heading == null)
                throw new ArgumentNullException(nameof(heading));

            this.Heading = heading;
            this.Controls.AddAt(0, this.Heading);
        }
        public TitledContainer(TitledContainerHeading heading, params object[] content)
            : base(content)
        {
            if (heading == null)
                throw new ArgumentNullException(nameof(heading));

            this.Heading = heading;
            this.Controls.AddAt(0, this.Heading);
        }

        /// <summary>
        /// Set once by the constructor; the same object sits at index 0 of Controls.
        /// </summary>
        public TitledContainerHeading Heading { get; }

        protected override void Initialize()
        {
            base.Initialize();
            // Appended after existing classes, unlike the Insert(0) used by other layout
            // containers.
            this.Classes.Add("titled-container");
        }
    }
}
