using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web;

namespace Privobex.Web
{
    /// <summary>
    /// Writes HTML to another TextWriter, keeping track of open elements so that WriteEndTag
    /// closes the innermost one. Disposing it leaves the other writer open.
    /// </summary>
    public sealed class SlimHtmlTextWriter : TextWriter
    {
        private readonly TextWriter inner;
        private readonly Stack<string> openTags = new Stack<string>();
        /// <summary>
        /// True while a start tag waits for attributes; the next content closes it with '&gt;'.
        /// </summary>
        private bool startTagOpen;
        private bool atLineStart;

        public SlimHtmlTextWriter(TextWriter inner)
            : this(inner, 0)
        {
        }
        /// <param name="indent">Number of tabs written at the start of each new line.</param>
        public SlimHtmlTextWriter(TextWriter inner, int indent)
            : base(inner.FormatProvider)
        {
            this.inner = inner;
            this.Indent = indent;
            this.NewLine = inner.NewLine;
        }

        public int Indent { get; }
        public override Encoding Encoding => this.inner.Encoding;

        public void WriteStartTag(string tagName)
        {
            this.CloseStartTag();
            this.WriteRaw("<" + tagName);
            this.openTags.Push(tagName);
            this.startTagOpen = true;
        }
        /// <summary>
        /// Adds an attribute to the start tag just written; the value is encoded.
        /// </summary>
        public void WriteAttribute(string name, string value)
        {
            this.WriteRaw(" " + name + "=\"" + HttpUtility.HtmlAttributeEncode(value) + "\"");
        }
        /// <summary>
        /// Closes the innermost open element; one with no content is written as &lt;name /&gt;.
        /// </summary>
        public void WriteEndTag()
        {
            var tagName = this.openTags.Pop();
            if (this.startTagOpen)
            {
                this.startTagOpen = false;
                this.WriteRaw(" />");
            }
            else
            {
                this.WriteRaw("</" + tagName + ">");
            }
        }
        public void WriteEncodedText(string text)
        {
            this.Write(HttpUtility.HtmlEncode(text));
        }

        public override void Write(char value)
        {
            this.CloseStartTag();
            this.WriteIndented(value);
        }
        public override void Write(string value)
        {
            this.CloseStartTag();
            this.WriteRaw(value);
        }
        public override void Write(char[] buffer, int index, int count)
        {
            this.CloseStartTag();
            if (this.Indent == 0)
                this.inner.Write(buffer, index, count);
            else
                for (int i = 0; i < count; i++)
                    this.WriteIndented(buffer[index + i]);
        }
        public override void Flush() => this.inner.Flush();

        /// <summary>
        /// Flushes, and leaves the other writer open.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
                this.inner.Flush();
            base.Dispose(disposing);
        }

        private void CloseStartTag()
        {
            if (this.startTagOpen)
            {
                this.startTagOpen = false;
                this.WriteRaw(">");
            }
        }
        private void WriteRaw(string value)
        {
            if (this.Indent == 0)
                this.inner.Write(value);
            else if (value != null)
                foreach (var c in value)
                    this.WriteIndented(c);
        }
        private void WriteIndented(char value)
        {
            if (this.atLineStart && value != '\r' && value != '\n')
                this.inner.Write(new string('\t', this.Indent));

            this.atLineStart = value == '\n';
            this.inner.Write(value);
        }
    }
}
