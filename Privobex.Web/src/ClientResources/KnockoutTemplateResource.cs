/*
 * Renders an embedded resource as an inline script block of type text/html, whose id comes from
 * TemplateId. WriteHtml writes the opening tag, then copies the resource text unchanged in chunks,
 * then writes the closing tag.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Web;

namespace Privobex.Web.ClientResources
{
    public sealed class KnockoutTemplateResource : ClientResource
    {
        public KnockoutTemplateResource(Assembly embeddedIn, string relativePath)
            : base(embeddedIn, relativePath, (IEnumerable<ClientResource>)null)
        {
        }

        public string TemplateId { get; set; }

        protected internal override void WriteHtml(SlimHtmlTextWriter writer, ClientResourceManager resourceManager)
        {
            // TemplateId is attribute-encoded so that quotes or angle brackets in it cannot end
            // the id attribute early.
            writer.Write("<script id=\"" + HttpUtility.HtmlAttributeEncode(this.TemplateId) + "\" type=\"text/html\">");
            using (var stream = this.Open(resourceManager))
            using (var reader = new StreamReader(stream, PrivobexLib.UTF8Encoding))
            {
                var buffer = new char[4096];
                // Despite its name, bytes holds the number of characters read, and
                // StreamReader.Read returns 0 only at the end of the stream.
                var bytes = reader.Read(buffer, 0, buffer.Length);
                while (bytes > 0)
                {
                    // Only the first bytes characters of the buffer are written, because the last
                    // read is usually shorter than 4096.
                    writer.Write(buffer, 0, bytes);
                    bytes = reader.Read(buffer, 0, buffer.Length);
                }
            }
            writer.Write("</script>");
        }
    }
}
