using System.Collections.Generic;

namespace Privobex.Web.Controls
{
    /// <summary>
    /// An HTML element with attributes and no content.
    /// </summary>
    public sealed class Element : ISimpleControl
    {
        private readonly string tagName;

        public Element(string tagName)
        {
            this.tagName = tagName;
        }

        public IDictionary<string, string> Attributes { get; } = new Dictionary<string, string>();

        public void WriteHtml(SlimHtmlTextWriter writer)
        {
            writer.WriteStartTag(this.tagName);
            foreach (var attribute in this.Attributes)
                writer.WriteAttribute(attribute.Key, attribute.Value);
            writer.WriteEndTag();
        }
    }
}
