/*
 * Tests two stream types and a command-stream decoder. CloneableMemoryStream clones share the
 * caller's bytes but keep their own position. RandomAccessBufferedStream serves reads from a small
 * cache of fixed-size blocks, which the test checks by counting reads on the backing stream.
 * Backpatch.Reassemble replays a command stream of writes and seeks into a seekable output and
 * rejects malformed input. Cmds builds those command streams from ASCII strings and big-endian
 * integers.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace Eldelin.Tests
{
    public class StreamsTests
    {
        [Fact]
        public void CloneableMemoryStreamClonesReadOnTheirOwnPosition()
        {
            var data = Encoding.ASCII.GetBytes("abcdef");
            var s = new CloneableMemoryStream(data);
            var buf = new byte[4];
            Assert.Equal(4, s.Read(buf, 0, 4));
            // The clone is taken at position 4, yet it reads "abc" below, so a clone starts from
            // the beginning and not from the source's position.
            var c = (CloneableMemoryStream)s.Clone();
            Assert.Equal(2, s.Read(buf, 0, 4));
            Assert.Equal(0, s.Read(buf, 0, 4));
            Assert.Equal(3, c.Read(buf, 0, 3));
            Assert.Equal("abc", Encoding.ASCII.GetString(buf, 0, 3));

            // Changing the array after construction shows through the clone, so the stream reads
            // the caller's array in place.
            data[5] = (byte)'X';
            // Seek returns the new position: End minus 1 on 6 bytes gives 5; after ReadByte moves
            // to 6, Current minus 2 gives 4.
            Assert.Equal(5, c.Seek(-1, SeekOrigin.End));
            Assert.Equal('X', c.ReadByte());
            Assert.Equal(4, c.Seek(-2, SeekOrigin.Current));
            Assert.Equal(6, c.Seek(0, SeekOrigin.End));
            Assert.Equal(0, new CloneableMemoryStream(new byte[0]).Seek(0, SeekOrigin.Begin));
            // Positions outside 0 to the length throw ArgumentException, while seeking exactly to
            // the end (6) is allowed.
            Assert.Throws<ArgumentException>(() => c.Seek(7, SeekOrigin.Begin));
            Assert.Throws<ArgumentException>(() => c.Seek(-1, SeekOrigin.Begin));
        }

        class CountingStream : MemoryStream
        {
            public int Reads;
            public CountingStream(byte[] b) : base(b) { }
            public override int Read(byte[] buffer, int offset, int count)
            {
                Reads++;
                return base.Read(buffer, offset, count);
            }
        }

        [Fact]
        public void RandomAccessBufferedStreamReadsAcrossBlocksFromItsCache()
        {
            var data = Enumerable.Range(0, 100).Select(i => (byte)i).ToArray();
            var backing = new CountingStream(data);
            // Blocks of 16 bytes with room for 2 in the cache, over 100 bytes.
            var s = new RandomAccessBufferedStream(backing, 16, 2);
            var buf = new byte[30];
            // Positions the stream, reads, and checks the count, the bytes, the new position and
            // the running total of backing reads.
            void Read(long pos, int count, int got, int reads)
            {
                s.Position = pos;
                Assert.Equal(got, s.Read(buf, 0, count));
                Assert.Equal(data.Skip((int)pos).Take(got), buf.Take(got));
                Assert.Equal(pos + got, s.Position);
                Assert.Equal(reads, backing.Reads);
            }

            // Bytes 10 to 39 span blocks 0, 16 and 32, so three backing reads.
            Read(10, 30, 30, 3);
            Read(16, 20, 20, 3); // blocks 16 and 32 are cached
            // Loading 0, 16 and 32 into a two-block cache pushed 0 out, so reading it again costs
            // a fourth read.
            Read(0, 5, 5, 4);    // block 0 was evicted
            // Only bytes 96 to 99 remain, and block 96 is new, so the count is 4 and one more
            // backing read.
            Read(96, 30, 4, 5);
            Assert.Equal(100, s.Seek(0, SeekOrigin.End));
            Assert.Equal(0, s.Read(buf, 0, 30));

            // A backing stream that an earlier read moved on is still read from the block start.
            var moved = new MemoryStream(data) { Position = 50 };
            Assert.Equal(3, new RandomAccessBufferedStream(moved, 16, 2).Read(buf, 0, 3));
            Assert.Equal(data.Take(3), buf.Take(3));
        }

        static byte[] Cmds(params object[] parts)
        {
            var ms = new MemoryStream();
            foreach (var p in parts)
            {
                // Strings become ASCII bytes, ints 4 bytes, and every other value is unboxed as a
                // long into 8 bytes.
                var b = p is string ? Encoding.ASCII.GetBytes((string)p) : p is int ? BitConverter.GetBytes((int)p) : BitConverter.GetBytes((long)p);
                if (!(p is string))
                {
                    // Reversed so that, on a little-endian machine, integers are written most
                    // significant byte first.
                    Array.Reverse(b);
                }
                ms.Write(b, 0, b.Length);
            }
            return ms.ToArray();
        }

        [Fact]
        public void BackpatchReassemblesWritesAndSeeksThenCloses()
        {
            // Trace: write "hello world", seek to 0 from the start (origin byte 0), write nothing,
            // write J giving "Jello world" at 1; seek End-5 = 6 (origin 2) and write W; seek
            // Current-4 from 7 = 3 (origin 1) and write L; seek End+0 = 11 and write "!". The
            // bytes after CLOS are not read.
            var cmds = Cmds("BPCH", 1, "WRIT", 11, "hello world", "SEEK", 0L, "\0WRIT", 0, "WRIT", 1, "J",
                "SEEK", -5L, "\u0002WRIT", 1, "W", "SEEK", -4L, "\u0001WRIT", 1, "L", "SEEK", 0L, "\u0002WRIT", 1, "!", "CLOS", "rest");
            var output = new MemoryStream();
            Backpatch.Reassemble(new MemoryStream(cmds), output);
            Assert.Equal("JelLo World!", Encoding.ASCII.GetString(output.ToArray()));
            // The output has been closed when CLOS is reached.
            Assert.False(output.CanWrite);

            // The multiplexer reads from one stream and writes to the other; it cannot seek.
            var written = new MemoryStream();
            var duplex = new StreamMultiplexer(new MemoryStream(cmds), written);
            // An output that cannot seek is refused with ArgumentException.
            Assert.Throws<ArgumentException>(() => Backpatch.Reassemble(new MemoryStream(cmds), duplex));
            Assert.Equal(4, duplex.Read(new byte[4], 0, 4));
            duplex.Write(new byte[] { 1, 2 }, 0, 2);
            Assert.Equal(new byte[] { 1, 2 }, written.ToArray());
        }

        /// <summary>
        /// Wrong magic, version 2, an unknown command and a seek origin of 3 are format errors; a
        /// WRIT whose length runs past the data is an IO error, and so is a stream that ends after
        /// a complete write without CLOS.
        /// </summary>
        [Theory]
        [InlineData(typeof(FormatException), new object[] { "BPCX", 1, "CLOS" })]
        [InlineData(typeof(FormatException), new object[] { "BPCH", 2, "CLOS" })]
        [InlineData(typeof(FormatException), new object[] { "BPCH", 1, "WRTE" })]
        [InlineData(typeof(FormatException), new object[] { "BPCH", 1, "SEEK", 0L, "\u0003CLOS" })]
        [InlineData(typeof(IOException), new object[] { "BPCH", 1, "WRIT", 10, "short" })]
        [InlineData(typeof(IOException), new object[] { "BPCH", 1, "WRIT", 2, "no" })]
        public void BackpatchRejectsMalformedStreams(Type expected, object[] parts)
        {
            var e = Record.Exception(() => Backpatch.Reassemble(new MemoryStream(Cmds(parts)), new MemoryStream()));
            Assert.IsType(expected, e);
        }
    }
}
