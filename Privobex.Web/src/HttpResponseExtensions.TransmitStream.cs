/*
 * Extension methods that send a Stream to the HTTP response as a download, in a blocking form and
 * an async form with identical setup. Both clear any buffered content and turn off buffering, so
 * chunks go out as they are written. They set Content-Length from the stream's length, default the
 * content type to application/octet-stream, and add an attachment Content-Disposition when a file
 * name is given. They then copy in 64 KB chunks until the stream ends or the client disconnects.
 * The stream's position and disposal stay with the caller.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Web;

namespace Privobex.Web
{
    public static partial class HttpResponseExtensions
    {
        public static void TransmitStream(this HttpResponse response, Stream stream, string fileName)
            => response.TransmitStream(stream, fileName, null);

        public static void TransmitStream(this HttpResponse response, Stream stream, string fileName, string contentType)
        {
            if (response == null) throw new ArgumentNullException(nameof(response));
            if (stream == null) throw new ArgumentNullException(nameof(stream));

            response.ClearContent();
            // Set before any write, so data goes to the client instead of collecting in memory.
            response.BufferOutput = false;
            // Length counts the whole stream, so the stream should be at position 0 for the header
            // to match the bytes sent; streams without a length throw NotSupportedException here.
            response.AppendHeader("Content-Length", stream.Length.ToString());
            response.ContentType = !string.IsNullOrEmpty(contentType) ? contentType : "application/octet-stream";
            if (!string.IsNullOrEmpty(fileName))
                response.AppendHeader("Content-Disposition", "attachment; filename=\"" + fileName + "\"");

            var buffer = new byte[65536];

            int bytesRead = stream.Read(buffer, 0, buffer.Length);
            // The connection is checked before each write, and a disconnect ends the copy without
            // an error.
            while (response.IsClientConnected && bytesRead > 0)
            {
                response.OutputStream.Write(buffer, 0, bytesRead);
                bytesRead = stream.Read(buffer, 0, buffer.Length);
            }
        }

        public static Task TransmitStreamAsync(this HttpResponse response, Stream stream, string fileName)
            => response.TransmitStreamAsync(stream, fileName, null);
        public static async Task TransmitStreamAsync(this HttpResponse response, Stream stream, string fileName, string contentType)
        {
            if (response == null) throw new ArgumentNullException(nameof(response));
            if (stream == null) throw new ArgumentNullException(nameof(stream));

            response.ClearContent();
            response.BufferOutput = false;
            response.AppendHeader("Content-Length", stream.Length.ToString());
            response.ContentType = !string.IsNullOrEmpty(contentType) ? contentType : "application/octet-stream";
            if (!string.IsNullOrEmpty(fileName))
                response.AppendHeader("Content-Disposition", "attachment; filename=\"" + fileName + "\"");

            var buffer = new byte[65536];

            // Same loop as the blocking version, but reads and writes are awaited, so no request
            // thread waits on I/O.
            var count = await stream.ReadAsync(buffer, 0, buffer.Length);
            while (response.IsClientConnected && count > 0)
            {
                await response.OutputStream.WriteAsync(buffer, 0, count);
                count = await stream.ReadAsync(buffer, 0, buffer.Length);
            }
        }
    }
}
