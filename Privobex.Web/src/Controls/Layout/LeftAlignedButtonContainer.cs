using System.Web;
using System.Web.UI;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Web.Controls.Layout
{
    /// <summary>
    /// Container for buttons that are left-aligned.
    /// </summary>
    public class LeftAlignedButtonContainer : Div
    {
        /// <summary>
        /// Initializes a new instance of the LeftAlignedButtonContainer class.
        /// </summary>
        public LeftAlignedButtonContainer()
        {
            this.Classes.Add("left-aligned");
        }
        /// <summary>
        /// Initializes a new instance of the LeftAlignedButtonContainer class.
        /// </summary>
        /// <param name="content">Content to include within the container.</param>
        public LeftAlignedButtonContainer(object content)
            : base(content)
        {
            this.Classes.Add("left-aligned");
        }
        /// <summary>
        /// Initializes a new instance of the LeftAlignedButtonContainer class.
        /// </summary>
        /// <param name="content">Content to include within the container.</param>
        public LeftAlignedButtonContainer(params object[] content)
            : base(content)
        {
            this.Classes.Add("left-aligned");
        }
    }
}
