/*
 * Support types for StringDecoder: a flags enum, an enumerator yielding the four bytes of an
 * Int32, and the reading half of EncodedStreamReader. EncodedStreamReader fills a reused buffer
 * from its stream and either assembles little-endian integers or returns fresh byte arrays. Each
 * read loops until the full count arrives, so a short read is retried and only a stream that ends
 * early fails.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

internal static partial class StringDecoder
{
    /// <summary>
    /// Each value is a single bit, so several can be combined with |.
    /// </summary>
    [Flags]
    private enum DecodeFlags
    {
        ReflectionCaller = 8,
        KnownCaller = 16,
        UnknownCaller = 32
    }

    private static class Sequences
    {
        // The bytes of Seed, lowest first; the decoder enumerates each new sequence once.
        internal sealed class SeedSequence : IEnumerable<Int32>, IEnumerator<Int32>
        {
            /// <summary>
            /// Index of the next byte, from 0 to 3; 4 means finished and -1 means disposed.
            /// </summary>
            private Int32 state;
            private Int32 current;

            internal SeedSequence(Int32 state)
            {
                this.state = state;
            }

            internal Int32 Seed { get; set; }

            /// <summary>
            /// Resets to the first byte and returns this same object, so the sequence is its own
            /// enumerator and a second enumeration restarts the first; the constructor's state is
            /// overwritten here.
            /// </summary>
            public IEnumerator<Int32> GetEnumerator()
            {
                state = 0;
                return this;
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }

            public Boolean MoveNext()
            {
                if (state < 0 || state == 4)
                {
                    return false;
                }
                // Shifts by 0, 8, 16 and 24 bits in turn, then masks, since >> binds tighter than
                // &. For example, Seed 258 yields 2, 1, 0, 0. The mask also drops the sign bits of
                // a negative Seed.
                current = Seed >> (state++ << 3) & 255;
                return true;
            }

            public Int32 Current
            {
                get { return current; }
            }

            Object IEnumerator.Current
            {
                get { return current; }
            }

            void IEnumerator.Reset()
            {
                // Restarting goes through GetEnumerator, which sets state back to 0.
                throw new NotSupportedException();
            }

            public void Dispose()
            {
                // Marks the sequence ended, which foreach triggers after its loop; GetEnumerator
                // clears this.
                state = -1;
            }
        }
    }

    private sealed partial class EncodedStreamReader
    {
        public Int16 ReadInt16()
        {
            Read(buffer, 2);
            // Little-endian: bytes 0x34, 0x12 give 0x1234. The cast keeps the low 16 bits, so
            // bytes 0xFF, 0xFF give -1.
            return (Int16)(buffer[0] | buffer[1] << 8);
        }

        public Int32 ReadInt32()
        {
            Read(buffer, 4);
            // Shifting the top byte by 24 sets the sign bit, so bytes FF FF FF FF give -1 without
            // a cast.
            return buffer[0] | buffer[1] << 8 | buffer[2] << 16 | buffer[3] << 24;
        }

        public Byte[] ReadBytes(Int32 count)
        {
            // Allocates a new array on each call, unlike the shared buffer, so the caller may keep
            // it; a count of 0 gives an empty array.
            Byte[] bytes = new Byte[count];
            Read(bytes, count);
            return bytes;
        }

        public Stream GetStream()
        {
            return stream;
        }

        public void Close()
        {
            stream.Close();
        }

        private void Read(Byte[] target, Int32 count)
        {
            for (Int32 done = 0, read; done < count; done += read)
            {
                // Stream.Read may return fewer bytes than asked, so each pass asks only for the
                // rest, at the offset already filled.
                read = stream.Read(target, done, count - done);
                // Zero means the stream ended before count bytes arrived; the bytes already read
                // stay in target.
                if (read == 0)
                {
                    throw new EndOfStreamException();
                }
            }
        }
    }
}
