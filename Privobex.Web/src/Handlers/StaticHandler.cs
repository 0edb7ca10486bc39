/*
 * Serves files from disk, falling back to a gzip copy whose name adds a .gz extension.
 * GetHttpHandler maps the request to a physical path and, only when either file exists, returns a
 * delegating handler that captures the paths and the compression flag. ProcessRequest then applies
 * conditional caching and sends the file, passing gzip bytes through to clients that accept
 * compression and inflating them for others. TryCopyDiskStream lets subclasses copy the same
 * files, always decompressed, into any stream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Web;
using Privobex.IO;

namespace Privobex.Web.Handlers
{
    public class StaticHandler : Handler
    {
        private Func<GetHandlerParams, string> getPhysicalPath;

        /// <summary>
        /// By default the path ASP.NET translated from the request URL is used.
        /// </summary>
        public StaticHandler() : this(args => args.PathTranslated) { }
        public StaticHandler(Func<GetHandlerParams, string> getPhysicalPath)
        {
            if (getPhysicalPath == null)
                throw new ArgumentNullException(nameof(getPhysicalPath));

            this.getPhysicalPath = getPhysicalPath;
        }

        public override IHttpHandler GetHttpHandler(GetHandlerParams args)
        {
            var requestedDiskPath = this.getPhysicalPath(args);
            if (FileExists(requestedDiskPath, out string actualDiskPath, out bool compressed))
            {
                // meh, easier to stash these vars
                return new DelegatingHttpHandler(c => ProcessRequest(requestedDiskPath, actualDiskPath, compressed, c), false, false);
            }
            else
            {
                // Null means this handler has no file for the request.
                return null;
            }
        }
        /// <summary>
        /// The plain file wins over its .gz sibling. With only app.js.gz present, a request for
        /// app.js yields that path with compressed set; with neither present the path is null and
        /// the result is false.
        /// </summary>
        private static bool FileExists(string requestedDiskPath, out string actualDiskPath, out bool compressed)
        {
            compressed = false;
            actualDiskPath = requestedDiskPath;
            if (!File.Exists(requestedDiskPath))
            {
                actualDiskPath += ".gz";
                if (File.Exists(actualDiskPath))
                    compressed = true;
                else
                    actualDiskPath = null;
            }

            return actualDiskPath != null;
        }

        /// <summary>
        /// Returns false without touching target when neither file exists; a .gz file is always
        /// inflated.
        /// </summary>
        protected static bool TryCopyDiskStream(Stream target, string requestedDiskPath)
        {
            if (!FileExists(requestedDiskPath, out var actualDiskPath, out var compressed))
                return false;

            CopyResourceStream(target, actualDiskPath, compressed);
            return true;
        }
        private static void CopyResourceStream(Stream target, string actualDiskPath, bool decompress)
        {
            if (decompress)
            {
                using (var resourceStream = new FileStream(actualDiskPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (var compressedStream = new GZipStream(resourceStream, CompressionMode.Decompress))
                {
                    compressedStream.CopyTo(target);
                }
            }
            else
            {
                using (var resourceStream = new FileStream(actualDiskPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    resourceStream.CopyTo(target);
                }
            }
        }

        private static void ProcessRequest(string requestedDiskPath, string actualDiskPath, bool compressed, HttpContext context)
        {
            var response = context.Response;

            var compressionSupported = context.CompressionSupported() && compressed;
            var fileInfo = new FileInfo(actualDiskPath);

            var lastWriteTime = fileInfo.LastWriteTime;
            // Milliseconds are dropped because HTTP date headers carry whole seconds, so a
            // Last-Modified value the client sends back can compare equal to this time.
            var trimmedLastModifiedDate = new DateTime(lastWriteTime.Year, lastWriteTime.Month, lastWriteTime.Day, lastWriteTime.Hour, lastWriteTime.Minute, lastWriteTime.Second, 0);
            // When EnableCaching returns true, no headers or body are written here.
            if (context.EnableCaching(trimmedLastModifiedDate))
                return;

            // The compressed flag passed here is true only when gzip bytes will actually be sent.
            response.WriteCacheHeaders(requestedDiskPath, trimmedLastModifiedDate, compressed && compressionSupported);
            response.AddFileDependency(actualDiskPath);

            // Raw bytes go out when the file is not compressed or the client accepts gzip, and
            // Content-Length is the size on disk in both cases. Other clients get the gzip file
            // inflated while copying, with no length set, because the inflated size is not known
            // beforehand.
            if (!compressed || (compressed && compressionSupported))
            {
                response.BufferOutput = false;
                response.AppendHeader("Content-Length", fileInfo.Length.ToString());

                CopyResourceStream(response.OutputStream, actualDiskPath, false);
            }
            else
            {
                CopyResourceStream(response.OutputStream, actualDiskPath, true);
            }
        }
    }
}
