using System.IO;

namespace Privobex.IO
{
    /// <summary>
    /// Creates seekable read/write streams for temporary data.
    /// </summary>
    public static class TemporaryStream
    {
        /// <summary>
        /// Lengths above this are kept in a file rather than in memory.
        /// </summary>
        private const long MaxMemoryLength = 1024 * 1024;

        /// <summary>
        /// Returns a stream for the given number of bytes: in memory when small, else in a
        /// temporary file that is deleted when the stream is disposed.
        /// </summary>
        public static Stream Create(long length)
        {
            if (length <= MaxMemoryLength)
                return new MemoryStream((int)length);

            return new FileStream(Path.GetTempFileName(), FileMode.Create, FileAccess.ReadWrite, FileShare.None, 4096, FileOptions.DeleteOnClose);
        }
    }
}
