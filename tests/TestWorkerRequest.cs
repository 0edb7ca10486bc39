/*
 * Fakes an HttpWorkerRequest so System.Web handlers can run in-process. The constructor splits the
 * URL and stores the headers and body, and the overrides hand these to HttpContext on request.
 * Response calls are captured instead of sent: the status goes to Status, headers go into a
 * case-insensitive dictionary, and body bytes go to a memory stream that ResponseBody and
 * ResponseText read back as UTF-8.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;

namespace Privobex.Tests
{
    /// <summary>
    /// A request for in-process handler tests: request line, headers and body in; status, headers
    /// and body out.
    /// </summary>
    internal sealed class TestWorkerRequest : HttpWorkerRequest
    {
        private readonly string method;
        private readonly string path;
        private readonly string query;
        private readonly byte[] body;
        private readonly MemoryStream output = new MemoryStream();

        /// <summary>
        /// The URL is split at the first '?' only, so "/a?x=1?y" gives path "/a" and query "x=1?y".
        /// </summary>
        public TestWorkerRequest(string method, string url, byte[] body = null, params (string Name, string Value)[] headers)
        {
            this.method = method;
            var parts = url.Split(new[] { '?' }, 2);
            this.path = parts[0];
            this.query = parts.Length > 1 ? parts[1] : string.Empty;
            // A null body becomes an empty array, so the entity-body methods report length 0 and
            // no Content-Length header is added.
            this.body = body ?? new byte[0];
            this.RequestHeaders = headers.ToList();
            if (body != null)
                this.RequestHeaders.Add(("Content-Length", body.Length.ToString()));
        }

        public List<(string Name, string Value)> RequestHeaders { get; }
        public int Status { get; private set; }
        public Dictionary<string, string> ResponseHeaders { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public byte[] ResponseBody => this.output.ToArray();
        public string ResponseText => Encoding.UTF8.GetString(this.ResponseBody);

        public override string GetUriPath() => this.path;
        public override string GetQueryString() => this.query;
        /// <summary>
        /// The raw URL is rebuilt with '?' only when the query is non-empty, so "/a?" comes back as
        /// "/a".
        /// </summary>
        public override string GetRawUrl() => this.query.Length > 0 ? this.path + "?" + this.query : this.path;
        public override string GetHttpVerbName() => this.method;
        public override string GetHttpVersion() => "HTTP/1.0";
        public override string GetRemoteAddress() => "127.0.0.1";
        public override int GetRemotePort() => 50000;
        public override string GetLocalAddress() => "127.0.0.1";
        public override int GetLocalPort() => 80;
        public override string GetServerName() => "localhost";
        public override string GetAppPath() => "/";
        public override string GetFilePath() => this.path;
        public override string GetAppPathTranslated() => AppDomain.CurrentDomain.BaseDirectory;
        public override string GetFilePathTranslated() => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, this.path.TrimStart('/'));
        /// <summary>
        /// Leading '~' and '/' are trimmed because Path.Combine returns a rooted second argument
        /// unchanged; "~/x/y" maps under the base directory as "x/y".
        /// </summary>
        public override string MapPath(string virtualPath) => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, virtualPath.TrimStart('~', '/'));

        public override string GetKnownRequestHeader(int index) => this.GetHeader(GetKnownRequestHeaderName(index));
        public override string GetUnknownRequestHeader(string name) => this.GetHeader(name);
        /// <summary>
        /// Only headers without a known-header index are listed here; known headers are served by
        /// index through GetKnownRequestHeader.
        /// </summary>
        public override string[][] GetUnknownRequestHeaders() => this.RequestHeaders
            .Where(h => GetKnownRequestHeaderIndex(h.Name) < 0)
            .Select(h => new[] { h.Name, h.Value }).ToArray();
        public override byte[] GetPreloadedEntityBody() => this.body;
        /// <summary>
        /// The whole body is reported as preloaded, so ReadEntityBody returning 0 means there is
        /// nothing left to read.
        /// </summary>
        public override bool IsEntireEntityBodyIsPreloaded() => true;
        public override int GetTotalEntityBodyLength() => this.body.Length;
        public override int ReadEntityBody(byte[] buffer, int size) => 0;

        public override void SendStatus(int statusCode, string statusDescription) => this.Status = statusCode;
        /// <summary>
        /// Known and unknown response headers share one case-insensitive dictionary, so a later
        /// header with the same name overwrites an earlier one.
        /// </summary>
        public override void SendKnownResponseHeader(int index, string value) => this.ResponseHeaders[GetKnownResponseHeaderName(index)] = value;
        public override void SendUnknownResponseHeader(string name, string value) => this.ResponseHeaders[name] = value;
        public override void SendResponseFromMemory(byte[] data, int length) => this.output.Write(data, 0, length);
        public override void SendResponseFromFile(string filename, long offset, long length)
        {
            using (var file = File.OpenRead(filename))
            {
                file.Position = offset;
                // Copies the file from offset onward into the captured body.
                file.CopyTo(this.output);
            }
        }
        public override void SendResponseFromFile(IntPtr handle, long offset, long length) => throw new NotSupportedException();
        /// <summary>
        /// The output lives in memory until it is read, so flushing and ending the request have
        /// nothing to do.
        /// </summary>
        public override void FlushResponse(bool finalFlush)
        {
        }
        public override void EndOfRequest()
        {
        }

        /// <summary>
        /// Names are compared case-insensitively, and the result is null when the header is absent.
        /// </summary>
        private string GetHeader(string name) => this.RequestHeaders.Where(h => string.Equals(h.Name, name, StringComparison.OrdinalIgnoreCase)).Select(h => h.Value).FirstOrDefault();
    }
}
