/*
 * Extension methods on HttpContext that answer conditional GET requests with 304, send gzip output
 * when the client's Accept-Encoding allows it, read an integrated-auth flag from the request
 * items, and register objects for disposal when the request pipeline ends.
 * GetXmlWriterWithCompression builds on GetOutputStreamWithCompression, which calls
 * CompressionSupported, so the Content-Encoding header and the gzip wrapping are always set
 * together. Disposal first tries HttpContext.DisposeOnPipelineCompleted and, when that method is
 * missing at run time, falls back to a list kept in context.Items.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Web;
using System.Xml;

namespace Privobex.Web
{
    [Undisclosed]
    public static class HttpContextExtensions
    {
        /// <summary>
        /// Same as the three-argument overload with no entity tag, so only If-Modified-Since can
        /// produce a 304.
        /// </summary>
        public static bool EnableCaching(this HttpContext context, DateTime lastModified)
        {
            return EnableCaching(context, lastModified, null);
        }
        /// <summary>
        /// Marks the response publicly cacheable and returns true after turning it into an empty
        /// 304 when the client's validators match, in which case the caller should write no body;
        /// false means the full response must be sent.
        /// </summary>
        public static bool EnableCaching(this HttpContext context, DateTime lastModified, string etag)
        {
            context.Response.Cache.SetCacheability(HttpCacheability.Public);
            // A future modification time is clamped to now, so Last-Modified is never later than
            // the server clock.
            context.Response.Cache.SetLastModified(lastModified > DateTime.Now ? DateTime.Now : lastModified);
            if (!string.IsNullOrEmpty(etag))
                context.Response.Cache.SetETag(etag);

            // A tag to compare against the client's If-None-Match decides alone, as RFC 7232 asks.
            string value = context.Request.Headers["If-Modified-Since"];
            if (value != null && (string.IsNullOrEmpty(etag) || context.Request.Headers["If-None-Match"] == null))
            {
                DateTime timestamp;
                // One minute of slack is allowed: with lastModified at 10:00:30 and a client time
                // of 09:59:45, adding a minute gives 10:00:45, which is not earlier, so a 304 is
                // sent. An unparseable date falls through to the tag check.
                if (DateTime.TryParse(value, out timestamp) && timestamp.AddMinutes(1) >= lastModified)
                {
                    context.Response.StatusCode = (int)HttpStatusCode.NotModified;
                    context.Response.StatusDescription = "Not Modified";
                    // Drops any body already buffered so the 304 carries none.
                    context.Response.ClearContent();
                    return true;
                }
            }
            // The whole If-None-Match header must equal the tag exactly, using an ordinal
            // comparison.
            if (!string.IsNullOrEmpty(etag) && context.Request.Headers["If-None-Match"] == etag)
            {
                context.Response.StatusCode = (int)HttpStatusCode.NotModified;
                context.Response.StatusDescription = "Not Modified";
                context.Response.ClearContent();
                return true;
            }

            return false;
        }

        public static bool CompressionSupported(this HttpContext context)
        {
            string encoding = context.Request.Headers["Accept-Encoding"];
            // Any occurrence of "gzip" counts, ignoring case; quality values are not parsed.
            return !string.IsNullOrEmpty(encoding) && encoding.IndexOf("gzip", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Determines whether current request is authenticated using Integrated Auth (does not include both Basic and
        /// Integrated Auth).
        /// </summary>
        /// <param name="context">Http context</param>
        /// <returns>
        /// true if integrated auth is used; otherwise false.
        /// </returns>
        public static bool IsAuthenticatedUsingIntegratedAuthentication(this HttpContext context)
        {
            if (context == null)
                throw new ArgumentNullException(nameof(context));

            // A missing entry or a value that is not a bool yields false.
            return (context.Items["IntegratedAuthInclused"] as bool?) ?? false;
        }

        public static XmlWriter GetXmlWriterWithCompression(this HttpContext context)
        {
            context.Response.ContentType = "text/xml";
            // CloseOutput means disposing the writer also closes the returned stream, which
            // finishes the gzip data when compression is used.
            return XmlWriter.Create(GetOutputStreamWithCompression(context), new XmlWriterSettings { Indent = false, CloseOutput = true });
        }
        public static Stream GetOutputStreamWithCompression(this HttpContext context)
        {
            if (CompressionSupported(context))
            {
                context.Response.AppendHeader("Content-Encoding", "gzip");
                // The caller must dispose this stream to flush the buffer and write the gzip
                // footer; because the GZipStream is not left open, disposing it also closes the
                // response output stream.
                return new BufferedStream(new GZipStream(context.Response.OutputStream, CompressionLevel.Fastest));
            }
            else
            {
                return context.Response.OutputStream;
            }
        }

        /// <summary>
        /// Registers target for disposal when the request pipeline ends; a null target is ignored.
        /// </summary>
        public static void DisposeOnPipelineCompletedThatWorksOnLinux(this HttpContext context, IDisposable target)
        {
            if (context == null)
                throw new ArgumentNullException(nameof(context));
            if (target == null)
                return;

            try
            {
                // The call sits in a separate non-inlined method, so a missing
                // DisposeOnPipelineCompleted surfaces as MissingMethodException when that helper
                // is JIT-compiled, inside this try block, rather than when this method itself is
                // compiled.
                DisposeOnPipelineCompletedThatWorksOnLinuxInternal(context, target);
            }
            catch (MissingMethodException)
            {
                // Fallback list, created on first use and reused by later calls in the same
                // request.
                var list = context.Items[PrivobexHttpModule.DisposableItemsKey] as List<IDisposable>;
                if (list == null)
                {
                    list = new List<IDisposable>();
                    context.Items[PrivobexHttpModule.DisposableItemsKey] = list;
                }

                list.Add(target);
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void DisposeOnPipelineCompletedThatWorksOnLinuxInternal(HttpContext context, IDisposable target)
        {
            context.DisposeOnPipelineCompleted(target);
        }
    }
}
