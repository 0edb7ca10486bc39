/*
 * Copies the text of an HTML stream into a SlimHtmlTextWriter. The constructor keeps a stream
 * factory, and each WriteHtml call opens a fresh stream from it, decodes it with the writer's
 * encoding and writes it through in chunks.
 */
using System;
using System.IO;
using System.Web.UI;
using Privobex.Web.Controls;
using Privobex;

namespace Privobex.Web.DP
{
    /// <summary>
    /// Used by DpPages and DpControls that have an associated .cs.html file. Writes the HTML to an HtmlTextWriter.
    /// </summary>
    [UndisclosedAttribute]
    public sealed class HtmlStreamWriter : ISimpleControl
    {
        /// <summary>
        /// Called once per WriteHtml call; WriteHtml owns and disposes each stream it returns.
        /// </summary>
        Func<Stream> getStream;

        public HtmlStreamWriter(Func<Stream> getStream)
        {
            if (getStream == null)
                throw new ArgumentNullException("getStream");

            this.getStream = getStream;
        }
        public void WriteHtml(SlimHtmlTextWriter writer)
        {
            using (var stream = this.getStream())
            {
                // The factory may return null; a using block tolerates null, so this check is what
                // reports it.
                if (stream == null) throw new InvalidOperationException("The HtmlResource stream is null; this can happen if there is no matching \".cs.html\" file next to the Page or Control, the CreateMainContentControl() method was not overridden (for DpPages), or the WriteInnerHtml() method (for DpControls)");
                using (var streamReader = new StreamReader(stream, writer.Encoding))
                {
                    var buffer = new char[32768];

                    int charCount = streamReader.Read(buffer, 0, buffer.Length);
                    // Read returns 0 only at end of stream, so an empty stream writes nothing.
                    while (charCount > 0)
                    {
                        writer.Write(buffer, 0, charCount);
                        charCount = streamReader.Read(buffer, 0, buffer.Length);
                    }
                }
            }
        }
    }
}
