/*
 * Two example endpoints for files. UploadHandler shows a multipart form on any non-POST request;
 * on POST it hashes each posted file with SHA-256 and lists the results, HTML-encoded, inside a
 * pre element. Downloads holds two HttpContext delegates that Global wraps in Handler: one sends a
 * generated CSV as an attachment, and one writes XML through a writer that compresses when the
 * client accepts it.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using Privobex.Web;
using Privobex.Web.Handlers;

namespace Privobex.Example
{
    /// <summary>
    /// GET shows an upload form; POST answers, for each posted file, its field name, file name,
    /// content type, length and SHA-256 digest.
    /// </summary>
    public sealed class UploadHandler : SimpleHandler
    {
        protected override string ResponseContentType => "text/html";

        protected override void ProcessRequest(HttpContext context)
        {
            using (var writer = new SlimHtmlTextWriter(context.Response.Output))
            {
                // Every method other than POST gets the form, not only GET.
                if (context.Request.HttpMethod != "POST")
                {
                    writer.Write("<form method=\"post\" enctype=\"multipart/form-data\"><input type=\"file\" name=\"first\"><input type=\"file\" name=\"second\"><input type=\"text\" name=\"note\"><button>Upload</button></form>");
                    return;
                }

                writer.WriteStartTag("pre");
                foreach (var file in context.GetPostedFiles())
                {
                    // Each file gets its own hasher, which is disposed once ComputeHash has read
                    // that file's stream.
                    using (var sha = SHA256.Create())
                    {
                        // BitConverter produces dash-separated byte pairs. Removing the dashes and
                        // lowercasing gives 64 lowercase hex characters.
                        var digest = BitConverter.ToString(sha.ComputeHash(file.InputStream)).Replace("-", "").ToLowerInvariant();
                        // The field names, file names and content types come from the client, so
                        // they go through WriteEncodedText.
                        writer.WriteEncodedText($"{file.Name}: {file.FileName} ({file.ContentType}, {file.ContentLength} bytes) sha256={digest}\n");
                    }
                }
                writer.WriteEndTag();
            }
        }
    }

    public static class Downloads
    {
        /// <summary>
        /// Sends a generated text file as an attachment.
        /// </summary>
        public static Task SendReport(HttpContext context)
        {
            // The CSV has a header row, then one line per number with its square; for example, 3
            // gives "3,9".
            var report = Encoding.UTF8.GetBytes("number,square\n" + string.Concat(Array.ConvertAll(new[] { 1, 2, 3, 4 }, n => $"{n},{n * n}\n")));
            return context.Response.TransmitStreamAsync(new MemoryStream(report), "report.csv", "text/csv");
        }

        /// <summary>
        /// Writes an XML document, gzipped when the client accepts it.
        /// </summary>
        public static void WriteXml(HttpContext context)
        {
            // Disposing the writer at the end of the using block finishes the document after the
            // root element closes.
            using (var writer = context.GetXmlWriterWithCompression())
            {
                writer.WriteStartElement("server");
                writer.WriteElementString("time", DateTime.UtcNow.ToString("o"));
                writer.WriteElementString("machine", Environment.MachineName);
                writer.WriteEndElement();
            }
        }
    }
}
