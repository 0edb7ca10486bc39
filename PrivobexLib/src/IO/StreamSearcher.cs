using System;
using System.Collections.Generic;
using System.IO;

namespace Privobex.IO
{
    /// <summary>
    /// Finds a byte pattern in a stream, reading from the stream's current position.
    /// </summary>
    public sealed class StreamSearcher
    {
        private readonly byte[] pattern;
        /// <summary>
        /// For each prefix length, the length of its longest proper prefix that is also its suffix.
        /// </summary>
        private readonly int[] fallback;

        public StreamSearcher(byte[] pattern)
        {
            if (pattern == null || pattern.Length == 0)
                throw new ArgumentNullException(nameof(pattern));

            this.pattern = pattern;
            this.fallback = new int[pattern.Length + 1];
            for (int i = 1, k = 0; i < pattern.Length; i++)
            {
                while (k > 0 && pattern[i] != pattern[k])
                    k = this.fallback[k];
                if (pattern[i] == pattern[k])
                    k++;
                this.fallback[i + 1] = k;
            }
        }

        /// <summary>
        /// Returns the offset of the next match from the stream's position, or -1 when there is
        /// none. The stream is left somewhere after the match.
        /// </summary>
        public long FindNext(Stream stream)
        {
            long start = stream.Position;
            foreach (var offset in this.FindMatches(stream))
                return offset - start;

            return -1;
        }

        /// <summary>
        /// Returns the segments between matches, from the stream's position to its end; a segment's
        /// length leaves out the match that ends it.
        /// </summary>
        public IEnumerable<StreamSegment> FindAll(Stream stream)
        {
            long segmentStart = stream.Position;
            foreach (var offset in this.FindMatches(stream))
            {
                yield return new StreamSegment(segmentStart, offset - segmentStart);
                segmentStart = offset + this.pattern.Length;
            }

            yield return new StreamSegment(segmentStart, stream.Position - segmentStart);
        }

        /// <summary>
        /// Yields the absolute offsets of matches that do not overlap.
        /// </summary>
        private IEnumerable<long> FindMatches(Stream stream)
        {
            var buffer = new byte[32768];
            long position = stream.Position;
            int matched = 0;
            int count;
            while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                for (int i = 0; i < count; i++, position++)
                {
                    while (matched > 0 && buffer[i] != this.pattern[matched])
                        matched = this.fallback[matched];
                    if (buffer[i] == this.pattern[matched])
                        matched++;

                    if (matched == this.pattern.Length)
                    {
                        yield return position + 1 - this.pattern.Length;
                        matched = 0;
                    }
                }
            }
        }
    }

    /// <summary>
    /// A range of bytes in a stream.
    /// </summary>
    public readonly struct StreamSegment
    {
        public StreamSegment(long offset, long length)
        {
            this.Offset = offset;
            this.Length = length;
        }

        public long Offset { get; }
        public long Length { get; }
    }
}
