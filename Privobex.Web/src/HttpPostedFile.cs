using System;
using System.IO;
using System.Text.RegularExpressions;
using Privobex.IO;

namespace Privobex.Web
{
    /// <summary>
    /// Represents an individual file that is uploaded by a client as part of an HTTP multipart request.
    /// </summary>
    public sealed class HttpPostedFile
    {
        /// <summary>
        /// The RFC 5987 form "filename*=utf-8''" is tried first because it carries percent-encoded
        /// non-ASCII names.
        /// </summary>
        private static readonly LazyRegex Utf8FileNameRegex = new LazyRegex(@"\bfilename\*=utf-8''(?<1>[^;]+)", RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.ExplicitCapture | RegexOptions.IgnoreCase),
            FileNameRegex = new LazyRegex(@"\bfilename=(?<1>[^;]+)", RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.ExplicitCapture | RegexOptions.IgnoreCase),
            NameRegex = new LazyRegex(@"\bname=(?<1>[^;]+)", RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.ExplicitCapture | RegexOptions.IgnoreCase);

        private HttpPostedFile(Stream stream, string contentType, string fileName, string name)
        {
            // Wrapped so callers disposing the input stream do not close the temporary stream,
            // which is released at the end of the request.
            this.InputStream = new UndisposableStream(stream);
            this.ContentType = contentType;
            this.FileName = fileName;
            this.Name = name;
            // Cast to int, so the length is only exact for files smaller than 2 GB even though the
            // body itself may be larger.
            this.ContentLength = (int)stream.Length;
        }

        /// <summary>
        /// Gets the size of an uploaded file, in bytes.
        /// </summary>
        public int ContentLength { get; }
        /// <summary>
        /// Gets the MIME content type of a file sent by a client.
        /// </summary>
        public string ContentType { get; }
        /// <summary>
        /// Gets the fully qualified name of the file on the client.
        /// </summary>
        public string FileName { get; }
        /// <summary>
        /// Gets the name of the uploaded file.
        /// </summary>
        public string Name { get; }
        /// <summary>
        /// Returns a System.IO.Stream object that points to an uploaded file to prepare
        /// for reading the contents of the file.
        /// </summary>
        public Stream InputStream { get; }

        /// <summary>
        /// Returns null for parts that are not form-data or carry no file name, so plain form
        /// fields are left out of the collection.
        /// </summary>
        internal static HttpPostedFile Create(Stream content, string contentType, string contentDisposition)
        {
            if (contentDisposition.IndexOf("form-data", StringComparison.OrdinalIgnoreCase) < 0)
                return null;

            string fileName;
            var match = Utf8FileNameRegex.Match(contentDisposition);
            if (!match.Success)
            {
                match = FileNameRegex.Match(contentDisposition);
                if (!match.Success)
                    return null;

                fileName = match.Groups[1].Value.Trim('"');
            }
            else
            {
                // The encoded form is percent-decoded; the plain form is used as sent, apart from
                // its quotes.
                fileName = Uri.UnescapeDataString(match.Groups[1].Value.Trim('"'));
            }

            match = NameRegex.Match(contentDisposition);
            string name = match.Success ? match.Groups[1].Value.Trim('"') : null;

            // An empty file name falls back to "file".
            return new HttpPostedFile(content, contentType, fileName.CoalesceString("file"), name);
        }
    }
}
