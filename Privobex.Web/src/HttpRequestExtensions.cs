/*
 * Parses a multipart/form-data request body by hand into HttpPostedFile objects and caches the
 * result per request. GetPostedFiles checks context.Items first, so the body is scanned at most
 * once per request. GetPostedFilesInternal splits the raw InputStream on the boundary with
 * StreamSearcher and reads each part's header block. It copies the part's content into a
 * TemporaryStream that is disposed at pipeline end, then lets HttpPostedFile.Create decide whether
 * the part is a file. A request that is not multipart yields an empty collection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using Privobex.IO;
using static Privobex.PrivobexLib;

namespace Privobex.Web
{
    public static class HttpRequestExtensions
    {
        /// <summary>
        /// Captures the boundary after "boundary=", with or without quotes; the content type must
        /// begin with multipart/form-data, matched case-sensitively.
        /// </summary>
        private static readonly LazyRegex MultipartContentTypeRegex = new LazyRegex(@"^multipart/form-data;\s*boundary=""?(?<1>[^""]+)""?", RegexOptions.Compiled | RegexOptions.ExplicitCapture);

        /// <summary>
        /// Gets the files that were uploaded by the client.
        /// </summary>
        /// <param name="context">HTTP context.</param>
        /// <returns>Collection of posted files.</returns>
        public static HttpPostedFileCollection GetPostedFiles(this HttpContext context)
        {
            if (context == null)
                throw new ArgumentNullException(nameof(context));

            // The pattern match also skips any other kind of value stored under this key, and that
            // value is then overwritten.
            if (context.Items["PrivobexLibPostedFiles"] is HttpPostedFileCollection collection)
                return collection;

            collection = GetPostedFilesInternal(context);
            context.Items["PrivobexLibPostedFiles"] = collection;
            return collection;
        }

        // Based on https://stackoverflow.com/q/52855269/, but expanded to support uploads of more than 2 GB.
        private static HttpPostedFileCollection GetPostedFilesInternal(HttpContext context)
        {
            var request = context.Request;
            var contentTypeMatch = MultipartContentTypeRegex.Match(request.ContentType ?? string.Empty);
            if (!contentTypeMatch.Success)
                return new HttpPostedFileCollection();

            string boundary = contentTypeMatch.Groups[1].Value;
            var files = new List<HttpPostedFile>();

            //The first boundary
            var boundaryText = "\r\n--" + boundary;
            // Every boundary after the first is preceded by CRLF, which belongs to the delimiter
            // rather than to the preceding part's content.
            var boundarySearcher = new StreamSearcher(UTF8Encoding.GetBytes(boundaryText));
            // Skips the opening delimiter. For boundary "abc" the body starts with "--abc\r\n", 3
            // + 4 = 7 bytes, so the search begins at offset 7. The body must start with the
            // delimiter, with no preamble.
            request.InputStream.Position = boundary.Length + 4; // --<boundary>\r\n
            var parts = boundarySearcher.FindAll(request.InputStream).ToList();

            var headerSearcher = new StreamSearcher(UTF8Encoding.GetBytes("\r\n\r\n"));

            foreach (var part in parts)
            {
                request.InputStream.Position = part.Offset;
                // Finds the blank line that ends the part headers; the result is used below as a
                // distance from part.Offset.
                long headerIndex = headerSearcher.FindNext(request.InputStream);

                // Only positive indices that fall inside the part are used; any other part is
                // skipped.
                if (headerIndex > 0 && headerIndex < part.Length)
                {
                    byte[] headerBytes = new byte[headerIndex];
                    request.InputStream.Position = part.Offset;
                    request.InputStream.Read(headerBytes, 0, headerBytes.Length);

                    // Each header line is split at its first colon only, so a value keeps any
                    // colons of its own; a duplicate header name makes ToDictionary throw.
                    var headers = UTF8Encoding.GetString(headerBytes)
                        .Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries)
                        .Where(r => !string.IsNullOrWhiteSpace(r))
                        .Select(r => r.Split(new[] { ':' }, 2))
                        .ToDictionary(p => p[0].Trim(), p => p[1].Trim(), StringComparer.OrdinalIgnoreCase);

                    // Adding 4 skips the CRLFCRLF separator, so the copy starts at the first
                    // content byte.
                    request.InputStream.Position = part.Offset + headerIndex + 4;

                    // Example: a 1000-byte part with a 120-byte header block leaves 1000 - 120 - 4
                    // = 876 content bytes.
                    long streamLength = part.Length - headerBytes.Length - 4;
                    var tempFile = TemporaryStream.Create(streamLength);
                    // Registered before the copy, so the temporary storage is released at pipeline
                    // end even if the copy throws.
                    context.DisposeOnPipelineCompletedThatWorksOnLinux(tempFile);
                    CopyLength(request.InputStream, tempFile, streamLength);
                    // Rewound so HttpPostedFile and its readers start at the first byte.
                    tempFile.Position = 0;

                    // A missing Content-Type defaults to application/octet-stream. A missing
                    // Content-Disposition becomes empty, which Create rejects, so such parts are
                    // dropped.
                    var file = HttpPostedFile.Create(tempFile, headers.GetValueOrDefault("Content-Type", "application/octet-stream"), headers.GetValueOrDefault("Content-Disposition", string.Empty));

                    if (file != null)
                        files.Add(file);
                }
            }

            return new HttpPostedFileCollection(files.ToArray());
        }

        private static void CopyLength(System.IO.Stream source, System.IO.Stream destination, long count)
        {
            var buffer = new byte[32768];
            int length;
            // Reads at most the remaining count on each pass, 32 KB at a time, and stops early if
            // the source ends; Math.Min keeps the int cast in range when the count is above 2 GB.
            while (count > 0 && (length = source.Read(buffer, 0, (int)Math.Min(buffer.Length, count))) > 0)
            {
                count -= length;
                destination.Write(buffer, 0, length);
            }
        }
    }
}
