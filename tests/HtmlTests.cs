/*
 * Tests the HTML output helpers: SlimHtmlTextWriter's tag nesting, encoding and indentation,
 * FauxMasterPage placeholder templates, StyleBlock rendering, HtmlStreamWriter copying a stream
 * into a writer, and the WebClient.DownloadXml extension against a one-shot local HTTP server.
 * Each rendering test writes into a StringWriter or MemoryStream and compares the exact text
 * produced.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Web.UI;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.DP;
using Xunit;

namespace Privobex.Tests
{
    public class HtmlTests
    {
        /// <summary>
        /// Disposing the writer before reading the StringWriter makes sure everything written has
        /// been flushed into it.
        /// </summary>
        private static string Write(Action<SlimHtmlTextWriter> write, int indent = 0)
        {
            var text = new StringWriter();
            using (var writer = new SlimHtmlTextWriter(text, indent))
                write(writer);
            return text.ToString();
        }

        [Fact]
        public void TemplateRendersEachKindOfPlaceholder()
        {
            // Text is HTML-encoded, the control and the element are rendered, and the action is
            // called with the writer. $[Unknown] has no replacement and renders nothing, and
            // $[Number] comes from the second replacement object.
            const string template = "<p>$[Text]</p>$[Control]$[Simple]$[Action]$[Unknown]$[Number]";
            var file = Path.GetTempFileName();
            File.WriteAllText(file, template);
            var replacements = new
            {
                Text = "a < b & c",
                Control = new LiteralControl("<i>control</i>"),
                Simple = new Element("hr") { Attributes = { ["class"] = "rule" } },
                Action = (Action<SlimHtmlTextWriter>)(w => w.Write("<b>action</b>"))
            };

            // The same template loaded from a reader, a stream, a file path and an embedded
            // resource must render identically.
            foreach (var page in new[]
            {
                FauxMasterPage.Load(new StringReader(template)),
                FauxMasterPage.Load(new MemoryStream(Encoding.UTF8.GetBytes(template))),
                FauxMasterPage.Load(file),
                FauxMasterPage.LoadResource(typeof(HtmlTests).Assembly, "template.html")
            })
            {
                Assert.Equal("<p>a &lt; b &amp; c</p><i>control</i><hr class=\"rule\" /><b>action</b>42", Write(w => page.Render(w, replacements, null, new { Number = 42 })));
            }
        }

        [Fact]
        public void SlimWriterNestsTagsAndEncodes()
        {
            var html = Write(w =>
            {
                w.WriteStartTag("div");
                w.WriteAttribute("title", "\"x\" & y");
                w.WriteStartTag("span");
                w.WriteEncodedText("1 < 2");
                w.WriteEndTag();
                // An element with nothing written inside closes as "<br />". The li below gets a
                // full "</li>" because an empty string was written into it.
                w.WriteStartTag("br");
                w.WriteEndTag();
                w.WriteEndTag();
            });
            Assert.Equal("<div title=\"&quot;x&quot; &amp; y\"><span>1 &lt; 2</span><br /></div>", html);

            // With indent 2, each newline written is followed by two tabs, including the newline
            // before the closing ul.
            Assert.Equal("<ul>\n\t\t<li></li>\n\t\t</ul>", Write(w =>
            {
                w.WriteStartTag("ul");
                w.Write('\n');
                w.WriteStartTag("li");
                w.Write("");
                w.WriteEndTag();
                w.Write("\n");
                w.WriteEndTag();
            }, indent: 2));
        }

        [Fact]
        public void StyleBlockRendersThroughRenderControl()
        {
            var text = new StringWriter();
            // Indent 1 puts one tab before the style content and one before the closing tag.
            var page = new HtmlTextWriter(text) { Indent = 1 };
            new StyleBlock("p { color: red; }").RenderControl(page);

            var nl = Environment.NewLine;
            Assert.Equal($"<style type=\"text/css\">{nl}\tp {{ color: red; }}{nl}\t</style>{nl}", text.ToString());
        }

        [Fact]
        public void HtmlStreamWriterCopiesTheStream()
        {
            // The trailing é takes two bytes in UTF-8 and must survive the copy intact after
            // 40,000 single-byte characters.
            var content = new string('x', 40000) + "<p>é</p>";
            var output = new MemoryStream();
            using (var writer = new SlimHtmlTextWriter(new StreamWriter(output, new UTF8Encoding(false))))
                new HtmlStreamWriter(() => new MemoryStream(Encoding.UTF8.GetBytes(content))).WriteHtml(writer);
            Assert.Equal(content, Encoding.UTF8.GetString(output.ToArray()));

            // A stream factory that returns null is reported as InvalidOperationException when the
            // HTML is written.
            var error = Assert.Throws<InvalidOperationException>(() => Write(new HtmlStreamWriter(() => null).WriteHtml));
            Assert.StartsWith("The HtmlResource stream is null", error.Message);
        }

        [Fact]
        public async Task DownloadXmlLoadsADocument()
        {
            // Port 0 lets the system choose a free loopback port, which is read back from
            // LocalEndpoint to build the request URL.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var serve = Task.Run(() =>
            {
                using (var client = listener.AcceptTcpClient())
                using (var stream = client.GetStream())
                {
                    var reader = new StreamReader(stream);
                    // Reads request lines up to the blank line that ends the headers, then sends
                    // one HTTP/1.0 response with an exact Content-Length and closes.
                    while (!string.IsNullOrEmpty(reader.ReadLine()))
                    {
                    }
                    var body = Encoding.UTF8.GetBytes("<feed><entry id=\"1\">first</entry></feed>");
                    var head = Encoding.ASCII.GetBytes("HTTP/1.0 200 OK\r\nContent-Type: text/xml\r\nContent-Length: " + body.Length + "\r\n\r\n");
                    stream.Write(head, 0, head.Length);
                    stream.Write(body, 0, body.Length);
                }
            });

            var document = new WebClient().DownloadXml("http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/feed.xml");
            await serve;
            listener.Stop();

            Assert.Equal("first", document.Root.Element("entry").Value);
            // An empty address is rejected with ArgumentNullException.
            Assert.Throws<ArgumentNullException>(() => new WebClient().DownloadXml(""));
        }
    }
}
