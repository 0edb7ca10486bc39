/*
 * Exercises file serving through the in-process Http helper: a static file handler mapped to a
 * temporary folder, embedded-resource handlers, multipart uploads, stream downloads and
 * gzip-compressed XML output. The static constructor writes the fixture files and registers the
 * URL prefixes once, before any test here runs. Later tests add their own exact-URL handlers to
 * the same DynamicHttpHandling registry. Responses are checked through the status, headers and
 * body captured by TestWorkerRequest. HandlerFor asks the factory for a handler without running
 * it, so lookups that return null or throw can be asserted.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Web;
using System.Xml.Linq;
using Privobex.Web;
using Privobex.Web.Handlers;
using Xunit;

namespace Privobex.Tests
{
    public class FileTests
    {
        /// <summary>
        /// A random suffix gives each run its own folder, so the only files served are the ones the
        /// static constructor writes.
        /// </summary>
        private static readonly string Folder = Path.Combine(Path.GetTempPath(), "privobex-static-" + Guid.NewGuid().ToString("N"));

        static FileTests()
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllText(Path.Combine(Folder, "plain.txt"), "plain file");
            // Only the compressed packed.txt.gz exists on disk, yet the tests request packed.txt
            // and expect either these gzip bytes or their decompressed text. The 11 bytes written
            // are the full length of "packed file".
            using (var gz = new GZipStream(File.Create(Path.Combine(Folder, "packed.txt.gz")), CompressionMode.Compress))
                gz.Write(Encoding.UTF8.GetBytes("packed file"), 0, 11);
            // A fixed write time lets the test compare Last-Modified exactly and pick
            // If-Modified-Since values on each side of it.
            File.SetLastWriteTime(Path.Combine(Folder, "plain.txt"), new DateTime(2020, 1, 2, 3, 4, 5));

            // Substring(7) drops the seven-character "/files/" prefix, so "/files/plain.txt" maps
            // to plain.txt inside Folder.
            DynamicHttpHandling.AddHandler(args => args.Url.StartsWith("/files/"), new StaticHandler(args => Path.Combine(Folder, args.Url.Substring(7))));
            DynamicHttpHandling.AddHandler(args => args.Url.StartsWith("/assets/"), new ClientResourceHandler(typeof(FileTests).Assembly, "/assets/"));
            // This handler reads the same assembly but uses the constructor with a flag, and the
            // tests expect a missing resource under "/quiet/" to yield no handler instead of a
            // 404.
            DynamicHttpHandling.AddHandler(args => args.Url.StartsWith("/quiet/"), new ClientResourceHandler(typeof(FileTests).Assembly, true));
        }

        private static string Gunzip(byte[] data)
        {
            using (var reader = new StreamReader(new GZipStream(new MemoryStream(data), CompressionMode.Decompress)))
                return reader.ReadToEnd();
        }
        /// <summary>
        /// Only looks the handler up, without running it or flushing a response, so a test can see
        /// a null result or an exception thrown during lookup.
        /// </summary>
        private static IHttpHandler HandlerFor(string url)
        {
            var context = new HttpContext(new TestWorkerRequest("GET", url));
            return ((IHttpHandlerFactory)new DynamicHttpHandling()).GetHandler(context, "GET", url, null);
        }

        [Fact]
        public void StaticHandlerSendsFilesWithCacheHeaders()
        {
            var plain = Http.Get("/files/plain.txt");
            Assert.Equal("plain file", plain.ResponseText);
            // "plain file" is 10 ASCII bytes, hence Content-Length "10".
            Assert.Equal("10", plain.ResponseHeaders["Content-Length"]);
            Assert.Equal("text/plain", plain.ResponseHeaders["Content-Type"]);
            Assert.Equal("public", plain.ResponseHeaders["Cache-Control"]);
            Assert.Equal(new DateTime(2020, 1, 2, 3, 4, 5), DateTime.Parse(plain.ResponseHeaders["Last-Modified"]));
            Assert.StartsWith("\"", plain.ResponseHeaders["ETag"]);

            // A date one day after the file's write time gives 304 with an empty body, while the
            // earlier date on the next request gives a full 200.
            var notModified = Http.Get("/files/plain.txt", ("If-Modified-Since", new DateTime(2020, 1, 3).ToUniversalTime().ToString("R")));
            Assert.Equal(304, notModified.Status);
            Assert.Empty(notModified.ResponseBody);
            Assert.Equal(200, Http.Get("/files/plain.txt", ("If-Modified-Since", new DateTime(2019, 1, 1).ToUniversalTime().ToString("R"))).Status);

            // The client accepts gzip, so the stored .gz bytes go out with Content-Encoding gzip;
            // without that header the next request gets the text already decompressed.
            var packed = Http.Get("/files/packed.txt", ("Accept-Encoding", "gzip"));
            Assert.Equal("gzip", packed.ResponseHeaders["Content-Encoding"]);
            Assert.Equal("packed file", Gunzip(packed.ResponseBody));

            var unpacked = Http.Get("/files/packed.txt");
            Assert.False(unpacked.ResponseHeaders.ContainsKey("Content-Encoding"));
            Assert.Equal("packed file", unpacked.ResponseText);

            // A missing file makes the factory return no handler at all, rather than a handler
            // that answers 404.
            Assert.Null(HandlerFor("/files/missing.txt"));
        }

        [Fact]
        public void ClientResourceHandlerServesEmbeddedResources()
        {
            // The path after the "/assets/" prefix names the embedded resource to serve.
            var plain = Http.Get("/assets/Privobex.Tests/plain.txt");
            Assert.Equal("plain embedded text\n", plain.ResponseText);
            Assert.Equal("text/plain", plain.ResponseHeaders["Content-Type"]);

            Assert.Equal("packed embedded text\n", Gunzip(Http.Get("/assets/Privobex.Tests/packed.txt", ("Accept-Encoding", "gzip")).ResponseBody));
            Assert.Equal("packed embedded text\n", Http.Get("/assets/Privobex.Tests/packed.txt").ResponseText);

            // Under "/assets/" a missing resource throws HttpException 404 during lookup, unlike
            // the "/quiet/" handler on the next line.
            Assert.Equal(404, Assert.Throws<HttpException>(() => HandlerFor("/assets/Privobex.Tests/missing.txt")).GetHttpCode());
            Assert.Null(HandlerFor("/quiet/missing.txt"));
        }

        [Fact]
        public void PostedFilesAreReadAndDisposedAtTheEndOfTheRequest()
        {
            // 1,500,000 bytes whose values cycle through i * 7 truncated to a byte, so a dropped,
            // repeated or misplaced chunk changes the comparison below.
            var large = Enumerable.Range(0, 1500000).Select(i => (byte)(i * 7)).ToArray();
            var body = new MemoryStream();
            void write(string text) { var bytes = Encoding.UTF8.GetBytes(text); body.Write(bytes, 0, bytes.Length); }
            write("--XyZ\r\nContent-Disposition: form-data; name=\"first\"; filename=\"a.txt\"\r\nContent-Type: text/plain\r\n\r\nfirst file\r\n");
            // A part without a filename is a plain form field and must not appear among the posted
            // files.
            write("--XyZ\r\nContent-Disposition: form-data; name=\"note\"\r\n\r\njust a field\r\n");
            // filename* uses the charset''percent-encoded form, and the test expects it decoded as
            // UTF-8 to "résumé.bin".
            write("--XyZ\r\nContent-Disposition: form-data; name=\"second\"; filename*=utf-8''r%C3%A9sum%C3%A9.bin\r\nContent-Type: application/x-data\r\n\r\n");
            body.Write(large, 0, large.Length);
            write("\r\n--XyZ--\r\n");

            HttpPostedFileCollection files = null;
            // The handler only captures the collection, so every assertion below runs after the
            // request has finished.
            DynamicHttpHandling.AddHandler(args => args.Url == "/upload-test", new Handler(c => files = c.GetPostedFiles()));
            var request = new TestWorkerRequest("POST", "/upload-test", body.ToArray(), ("Content-Type", "multipart/form-data; boundary=XyZ"));
            var context = Http.Send(request);

            // Only the two parts with file names are present, and they keep their order in the
            // body.
            Assert.Equal(new[] { "first", "second" }, files.Select(f => f.Name));
            Assert.Equal("a.txt", files["first"].FileName);
            Assert.Equal("text/plain", files["first"].ContentType);
            Assert.Equal("first file", new StreamReader(files["first"].InputStream).ReadToEnd());
            Assert.Equal("résumé.bin", files["second"].FileName);
            Assert.Equal("application/x-data", files["second"].ContentType);
            Assert.Equal(large.Length, files["second"].ContentLength);
            var copy = new MemoryStream();
            files["second"].InputStream.CopyTo(copy);
            Assert.Equal(large, copy.ToArray());

            // Disposing the context's items closes both posted file streams, which the two reads
            // below show by throwing.
            PrivobexHttpModule.DisposeItems(context);
            Assert.Throws<ObjectDisposedException>(() => files["first"].InputStream.ReadByte());
            Assert.Throws<ObjectDisposedException>(() => files["second"].InputStream.ReadByte());
        }

        [Fact]
        public void DownloadsAndCompressedOutput()
        {
            // "a,b\n1,2\n" is 8 bytes, hence Content-Length "8". Passing a file name adds the
            // attachment Content-Disposition.
            DynamicHttpHandling.AddHandler(args => args.Url == "/transmit", new Handler(c => c.Response.TransmitStream(new MemoryStream(Encoding.UTF8.GetBytes("a,b\n1,2\n")), "data.csv", "text/csv")));
            // With a null file name the test expects application/octet-stream and no
            // Content-Disposition header.
            DynamicHttpHandling.AddHandler(args => args.Url == "/transmit-async", new Handler(c => c.Response.TransmitStreamAsync(new MemoryStream(new byte[] { 1, 2, 3 }), null)));
            DynamicHttpHandling.AddHandler(args => args.Url == "/xml-out", new Handler(c =>
            {
                // Disposing the writer ends the document, so the complete XML reaches the response
                // whether or not it is compressed.
                using (var writer = c.GetXmlWriterWithCompression())
                    writer.WriteElementString("answer", "42");
            }));

            var download = Http.Get("/transmit");
            Assert.Equal("8", download.ResponseHeaders["Content-Length"]);
            Assert.Equal("text/csv", download.ResponseHeaders["Content-Type"]);
            Assert.Equal("attachment; filename=\"data.csv\"", download.ResponseHeaders["Content-Disposition"]);
            Assert.Equal("a,b\n1,2\n", download.ResponseText);

            var asyncDownload = Http.Get("/transmit-async");
            Assert.Equal("application/octet-stream", asyncDownload.ResponseHeaders["Content-Type"]);
            Assert.False(asyncDownload.ResponseHeaders.ContainsKey("Content-Disposition"));
            Assert.Equal(new byte[] { 1, 2, 3 }, asyncDownload.ResponseBody);

            var zipped = Http.Get("/xml-out", ("Accept-Encoding", "gzip"));
            Assert.Equal("gzip", zipped.ResponseHeaders["Content-Encoding"]);
            Assert.Equal("42", XDocument.Parse(Gunzip(zipped.ResponseBody)).Root.Value);
            // The uncompressed output starts with a byte-order mark, which is trimmed before
            // parsing.
            Assert.Equal("42", XDocument.Parse(Http.Get("/xml-out").ResponseText.TrimStart('\uFEFF')).Root.Value);
        }
    }
}
