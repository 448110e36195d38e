/*
 * Combines two streams into one duplex, non-seekable Stream: reads come from the first stream and
 * writes go to the second, with no buffering of its own. Flush flushes the write side, then the
 * read side. Length, position, seeking and SetLength throw NotSupportedException.
 */
using System;
using System.IO;

namespace Eldelin
{
    public class StreamMultiplexer:System.IO.Stream
    {
        System.IO.Stream _read;
        System.IO.Stream _write;
        public StreamMultiplexer(System.IO.Stream read,System.IO.Stream write)
        {
            _read = read;
            _write = write;
        }

        public override bool CanRead
        {
            // CanRead and CanWrite report true without asking the wrapped streams.
            get { return true;}
        }

        public override bool CanSeek
        {
            get { return false;}
        }

        public override bool CanWrite
        {
            get { return true; }
        }

        public override void Flush()
        {
            _write.Flush();
            _read.Flush();
        }

        public override long Length
        {
            get { throw new System.NotSupportedException(); }
        }

        public override long Position
        {
            get { throw new System.NotSupportedException(); }
            set { throw new System.NotSupportedException(); }
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new System.NotSupportedException();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            // Reads pass straight through, so the read stream's blocking and end-of-stream
            // behaviour apply unchanged.
            return _read.Read(buffer, offset, count);
        }

        public override void SetLength(long value)
        {
            throw new System.NotSupportedException();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            _write.Write(buffer, offset, count);
        }
    }
}
