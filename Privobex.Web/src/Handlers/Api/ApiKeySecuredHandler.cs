/*
 * Authenticates calls to the native API by an API key and writes a log record for each handled
 * call through a logging delegate. Initialize must run once at startup to store the key lookups,
 * the logger and the metadata handed on to ApiMethodInfo. The sealed ProcessRequestInternalAsync
 * resolves the key from the request, gives the subclass overload a LoggedResponseStream, and then
 * logs the request with the captured response unless the subclass set SkipLoggingResponse. When
 * the subclass allows gzip and the client accepts it, the output is compressed into memory first
 * and sent with an exact length. An HttpException is logged with its message and code before it is
 * rethrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Data;
using System.Linq;
using System.Text;
using System.Reflection;
using System.Web;
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.Extensions;
using Privobex.IO;
using Privobex.Serialization;
using System.Threading.Tasks;
using System.IO.Compression;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Privobex.Web.Handlers.Api
{
    public abstract class ApiKeySecuredHandler : StandardApiHandler
    {
        /// <summary>
        /// Static delegates shared by every subclass; they stay null until Initialize runs, so no
        /// request can be handled before that.
        /// </summary>
        private static Func<IEnumerable<IApiKeyData>> getApiKeys;
        private static Func<string, IApiKeyData> getApiKeyByName;
        private static Func<LogRequestInput, Task> logRequestAsync;
        /// <summary>
        /// Makes Initialize take effect once; later calls leave the first delegates in place.
        /// </summary>
        private static bool initialized;

        protected ApiKeySecuredHandler()
        {
        }

        /// <summary>
        /// Subclasses override this to opt in to gzip output; while it is false the response is
        /// always written straight to the output stream.
        /// </summary>
        protected virtual bool AllowGZip => false;

        /// <summary>
        /// Implemented by subclasses to write the response into output. apiKey is never null, but
        /// its Key is null when no key was sent or the name was unknown, so a subclass that needs a
        /// valid key must check it itself, for example with ValidateKey.
        /// </summary>
        protected abstract Task ProcessRequestInternalAsync(HttpContext context, LoggedResponseStream output, WrappedApiKey apiKey);

        /// <summary>
        /// The checks run in a fixed order. With no keys configured at all the answer is 409, even
        /// when no key was sent. After that, an empty key gives 400, an unknown name gives 403, and
        /// finally the stored configuration must allow the native API.
        /// </summary>
        public static void ValidateKey(string requestApiKey)
        {
            var keys = getApiKeys();
            if (!keys.Any())
                throw new HttpException(409, "The native API is not enabled because there are no API keys configured.");

            if (string.IsNullOrEmpty(requestApiKey))
                throw new HttpException(400, "Missing \"API_Key\" argument.");

            var apiKey = getApiKeyByName(requestApiKey);
            if (apiKey == null)
                throw new HttpException(403, "The specified API key was not found.");

            ValidateKey((ApiKey)Persistence.DeserializeFromPersistedObjectXml(apiKey.ApiKey_Configuration));
        }
        public static void ValidateKey(ApiKey key)
        {
            // A null key and AllowNativeApi set to false are both refused with 403.
            if (key?.AllowNativeApi != true)
                throw new HttpException(403, "Use of the native API is forbidden with the specified API key.");
        }

        public static void Initialize(Type dbOutputsType, Type tablesType, Func<IEnumerable<StoredProcInfo>> getStoredProcInfo, Func<IEnumerable<IApiKeyData>> getApiKeys, Func<string, IApiKeyData> getApiKeyByName, Func<LogRequestInput, Task> logRequestAsync)
        {
            if (!initialized)
            {
                // ApiMethodInfo keeps its own copies of the types and the stored-procedure source
                // and reads them lazily on first use of ApiMethodInfo.Methods.
                ApiMethodInfo.Initialize(dbOutputsType, tablesType, getStoredProcInfo);
                ApiKeySecuredHandler.getApiKeys = getApiKeys;
                ApiKeySecuredHandler.getApiKeyByName = getApiKeyByName;
                ApiKeySecuredHandler.logRequestAsync = logRequestAsync;
                initialized = true;
            }
        }

        protected sealed override async Task ProcessRequestInternalAsync(HttpContext context)
        {
            // Resolved before the try so that the HttpException handler can log under the same
            // key.
            var apiKey = this.TryGetApiKey(context);
            try
            {
                if (this.AllowGZip && context.CompressionSupported())
                {
                    using (var memoryStream = new MemoryStream())
                    {
                        // leaveOpen is true, so disposing the gzip stream, which writes its final
                        // block, still leaves memoryStream readable afterwards.
                        using (var gzipStream = new GZipStream(memoryStream, CompressionMode.Compress, true))
                        using (var loggingStream = new LoggedResponseStream(gzipStream))
                        {
                            // The logging stream sits above the compressor, so the captured
                            // response body is the uncompressed bytes the subclass wrote.
                            await ProcessRequestInternalAsync(context, loggingStream, apiKey);
                            if (!loggingStream.SkipLoggingResponse)
                                await LogApiAccess(context.Request, loggingStream.ToArray(), apiKey, context.Response.StatusCode);
                        }

                        // The headers are added only after the using block has closed the gzip
                        // stream, so memoryStream.Length is the complete compressed size.
                        context.Response.AppendHeader("Content-Encoding", "gzip");
                        context.Response.AppendHeader("Content-Length", memoryStream.Length.ToString());
                        // Output is unbuffered because the whole body is already in memory; it is
                        // then copied to the response from the start.
                        context.Response.BufferOutput = false;
                        memoryStream.Position = 0;
                        await memoryStream.CopyToAsync(context.Response.OutputStream);
                    }
                }
                else
                {
                    // Without compression the subclass writes straight to the response while its
                    // bytes are captured for the log.
                    using (var loggingStream = new LoggedResponseStream(context.Response.OutputStream))
                    {
                        await ProcessRequestInternalAsync(context, loggingStream, apiKey);
                        if (!loggingStream.SkipLoggingResponse)
                            await LogApiAccess(context.Request, loggingStream.ToArray(), apiKey, context.Response.StatusCode);
                    }
                }
            }
            catch (HttpException ex)
            {
                // Here the logged response is the UTF-8 exception message with its HTTP code
                // rather than any partial output, and the exception still propagates. Other
                // exception types pass through without a log entry.
                await LogApiAccess(context.Request, PrivobexLib.UTF8Encoding.GetBytes(ex.Message), apiKey, ex.GetHttpCode());
                throw;
            }
        }

        /// <summary>
        /// Looks for the key in the X-ApiKey header first, then in the body for a JSON request,
        /// otherwise in query string and form fields. A key that is present but unknown still
        /// yields a wrapper with its text and a null Key; nothing here throws for a missing or
        /// unknown key.
        /// </summary>
        private WrappedApiKey TryGetApiKey(HttpContext context)
        {
            string apiKeyText = null;
            var headerKey = context.Request.Headers["X-ApiKey"];
            if (!string.IsNullOrEmpty(headerKey))
            {
                apiKeyText = headerKey;
            }
            else
            {
                // A null ContentType makes the comparison false. Any content type containing
                // application/json, such as one with a charset suffix, counts as JSON.
                if (context.Request.ContentType?.IndexOf("application/json", StringComparison.OrdinalIgnoreCase) > -1)
                {
                    // The reader leaves the input stream open and rewinds it on disposal, so the
                    // subclass and the request log can read the body again.
                    using (var streamReader = new RequestInputStreamReader(context.Request.InputStream, context.Request.ContentEncoding))
                    using (var reader = new JsonTextReader(streamReader))
                    {
                        // A JSON body that is not an object is refused with 400.
                        foreach (var property in LoadJsonBody(reader).Properties())
                        {
                            // Names match case-insensitively; if several properties match, the
                            // last one wins.
                            if (string.Equals(property.Name, "API_Key", StringComparison.OrdinalIgnoreCase))
                                apiKeyText = (string)property;
                        }
                    }
                }
                else
                {
                    // The lookup order is key in the query string, key in the form, then API_Key
                    // in each; the first non-null value is used.
                    apiKeyText = context.Request.QueryString["key"]
                        ?? context.Request.Form["key"]
                        ?? context.Request.QueryString["API_Key"]
                        ?? context.Request.Form["API_Key"];
                }
            }

            ApiKey apiKey = null;
            // An empty string is treated like no key.
            if (!string.IsNullOrEmpty(apiKeyText))
            {
                var apiKeyData = getApiKeyByName(apiKeyText);
                if (apiKeyData != null)
                    apiKey = (ApiKey)Persistence.DeserializeFromPersistedObjectXml(apiKeyData.ApiKey_Configuration);
            }

            return new WrappedApiKey(apiKeyText, apiKey);
        }
        /// <summary>
        /// Turns a body that fails to parse into an HttpException with status 400, carrying the
        /// parser's message.
        /// </summary>
        internal static JObject LoadJsonBody(JsonReader reader)
        {
            try
            {
                return JObject.Load(reader);
            }
            catch (JsonReaderException ex)
            {
                throw new HttpException(400, "The request body is not a JSON object: " + ex.Message);
            }
        }
        /// <summary>
        /// Builds one log record and passes it to the delegate stored by Initialize. The key's
        /// DoNotLogRequest and DoNotLogResponse flags drop the bodies; with no resolved key both
        /// bodies are kept, and a missing key text is logged as (not specified).
        /// </summary>
        private static async Task LogApiAccess(HttpRequest request, byte[] responseBody, WrappedApiKey apiKey, int responseCode)
        {
            bool requestLogAllowed = !(apiKey.Key?.DoNotLogRequest ?? false);
            bool responseLogAllowed = !(apiKey.Key?.DoNotLogResponse ?? false);

            var lri = new LogRequestInput
            {
                ApiKey = apiKey.KeyText ?? "(not specified)",
                RequestDate = DateTimeOffset.Now,
                RequestUrl = request.RawUrl,
                RequestMethod = request.HttpMethod,
                RequestIpAddress = request.UserHostAddress,
                ResponseStatusCode = responseCode,
                ResponseBody = responseLogAllowed ? responseBody : null
            };

            if (requestLogAllowed)
            {
                // Key lookup or the subclass may already have read the body, so it is rewound
                // before copying.
                request.InputStream.Position = 0;
                using (var tempRequestStream = new SlimMemoryStream())
                {
                    await request.InputStream.CopyToAsync(tempRequestStream);
                    lri.RequestBody = tempRequestStream.ToArray();
                }
            }

            await logRequestAsync(lri);
        }

        /// <summary>
        /// Pairs the raw key text from the request with its deserialized configuration. KeyText can
        /// be set while Key is null when the name matched no stored key; both are null when no key
        /// was sent.
        /// </summary>
        protected sealed class WrappedApiKey
        {
            public WrappedApiKey(string text, ApiKey key)
            {
                this.KeyText = text;
                this.Key = key;
            }

            public string KeyText { get; }
            public ApiKey Key { get; }
        }

        /// <summary>
        /// StreamReader over the request body that leaves the underlying stream open in both
        /// constructors, with a 1024-byte buffer.
        /// </summary>
        protected sealed class RequestInputStreamReader : StreamReader
        {
            /// <summary>
            /// Reads UTF-8 with byte-order-mark detection; the other constructor uses the given
            /// encoding without detection.
            /// </summary>
            public RequestInputStreamReader(Stream stream)
                : base(stream, PrivobexLib.UTF8Encoding, true, 1024, true)
            {
            }
            public RequestInputStreamReader(Stream stream, Encoding encoding)
                : base(stream, encoding, false, 1024, true)
            {
            }

            /// <summary>
            /// After the base reader is disposed, the still-open stream is rewound when it can
            /// seek, so the next reader of the request starts at byte 0.
            /// </summary>
            protected override void Dispose(bool disposing)
            {
                if (disposing && this.BaseStream != null)
                {
                    base.Dispose(disposing);
                    if (this.BaseStream.CanSeek)
                        this.BaseStream.Position = 0;
                }
            }
        }

        /// <summary>
        /// Pass-through stream that copies every written byte into an in-memory buffer, so the
        /// response can be logged after the subclass finishes. Position, Seek and SetLength are
        /// applied to both streams, and reads advance the buffer by the count read, which keeps the
        /// two offsets equal; for example, reading 100 bytes moves both to 100.
        /// </summary>
        protected sealed class LoggedResponseStream : Stream
        {
            private Stream inner;
            private SlimMemoryStream captured;

            public LoggedResponseStream(Stream inner)
            {
                this.inner = inner ?? throw new ArgumentNullException(nameof(inner));
                this.captured = new SlimMemoryStream();
            }

            /// <summary>
            /// A subclass sets this to keep its response out of the log;
            /// ProcessRequestInternalAsync then skips the log call entirely, request included.
            /// </summary>
            public bool SkipLoggingResponse { get; set; }

            /// <summary>
            /// Returns null instead of the captured bytes when logging is skipped.
            /// </summary>
            public byte[] ToArray()
            {
                if (!this.SkipLoggingResponse)
                    return this.captured.ToArray();

                return null;
            }

            public override bool CanRead => this.inner.CanRead;
            public override bool CanSeek => this.inner.CanSeek;
            public override bool CanWrite => this.inner.CanWrite;
            /// <summary>
            /// Length and the Can flags describe only the inner stream, not the capture buffer.
            /// </summary>
            public override long Length => this.inner.Length;
            public override long Position
            {
                get { return this.inner.Position; }
                set
                {
                    this.inner.Position = value;
                    this.captured.Position = value;
                }
            }

            public override void Flush()
            {
                this.inner.Flush();
                this.captured.Flush();
            }
            public override Task FlushAsync(System.Threading.CancellationToken cancellationToken)
            {
                // Both flushes run together; the returned task completes when both are done.
                return Task.WhenAll(
                    this.inner.FlushAsync(cancellationToken),
                    this.captured.FlushAsync(cancellationToken)
                );
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                var bytesRead = this.inner.Read(buffer, offset, count);
                this.captured.Position += bytesRead;
                return bytesRead;
            }
            public override int ReadByte()
            {
                var b = this.inner.ReadByte();
                if (b >= 0)
                    this.captured.Position++;

                return b;
            }
            public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, System.Threading.CancellationToken cancellationToken)
            {
                var bytesRead = await this.inner.ReadAsync(buffer, offset, count, cancellationToken).ConfigureAwait(false);
                this.captured.Position += bytesRead;
                return bytesRead;
            }

            public override long Seek(long offset, SeekOrigin origin)
            {
                this.captured.Seek(offset, origin);
                return this.inner.Seek(offset, origin);
            }
            public override void SetLength(long value)
            {
                this.inner.SetLength(value);
                this.captured.SetLength(value);
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                this.inner.Write(buffer, offset, count);
                this.captured.Write(buffer, offset, count);
            }
            public override void WriteByte(byte value)
            {
                this.inner.WriteByte(value);
                this.captured.WriteByte(value);
            }
            /// <summary>
            /// Both writes are started together with the same bytes; the returned task completes
            /// when both finish.
            /// </summary>
            public override Task WriteAsync(byte[] buffer, int offset, int count, System.Threading.CancellationToken cancellationToken)
            {
                return Task.WhenAll(
                    this.inner.WriteAsync(buffer, offset, count, cancellationToken),
                    this.captured.WriteAsync(buffer, offset, count, cancellationToken)
                );
            }

            /// <summary>
            /// Only the capture buffer is disposed. The inner stream belongs to the caller, which
            /// either disposes it (the gzip stream) or leaves it open (the response output stream).
            /// </summary>
            protected override void Dispose(bool disposing)
            {
                base.Dispose(disposing);
                if (disposing)
                    this.captured?.Dispose();
            }
        }
    }
}
