using System.Collections.Generic;

namespace Privobex.Web.Controls
{
    /// <summary>
    /// An HTML element with attributes and no content.
    /// </summary>
    public sealed class Element : ISimpleControl
    {
        public Element(string tagName)
        {
            this.TagName = tagName;
        }

        public string TagName { get; }
        public IDictionary<string, string> Attributes { get; } = new Dictionary<string, string>();

        public void WriteHtml(SlimHtmlTextWriter writer)
        {
            writer.WriteStartTag(this.TagName);
            foreach (var attribute in this.Attributes)
                writer.WriteAttribute(attribute.Key, attribute.Value);
            writer.WriteEndTag();
        }
    }
}
