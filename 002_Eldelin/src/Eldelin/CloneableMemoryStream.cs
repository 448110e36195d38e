/*
 * Exposes a byte array as a read-only, seekable Stream with its own position, and Clone makes
 * another stream over the same array. Reads copy from the array and advance the position; writes
 * and length changes throw.
 */
using System;

namespace Eldelin
{
    public class CloneableMemoryStream : System.IO.Stream,ICloneable
    {
        private long _position;
        /// <summary>
        /// The array is kept as given, not copied, so later changes to it show through this stream
        /// and every clone.
        /// </summary>
        private byte[] _buf;
        public CloneableMemoryStream(byte[] buf)
        {
            this._buf = buf;
        }
        public override bool CanRead
        {
            get
            {
                return true;
            }
        }
        public override bool CanSeek
        {
            get
            {
                return true;
            }
        }
        public override bool CanWrite
        {
            get
            {
                return false;
            }
        }
        public override void Flush()
        {
        }
        public override long Length
        {
            get
            {
                return this._buf.Length;
            }
        }

        public override long Position
        {
            get
            {
                return this._position;
            }
            set
            {
                // Any value is accepted here, including one past Length; Read then returns 0 at
                // such a position.
                this._position = value;
            }
        }
        public override int Read(byte[] buffer, int offset, int count)
        {
            // Clamps the count at the end of the buffer, so a read at or past the end returns 0.
            if (this._position + count > Length)
            {
                // Example: with Length 10, position 8 and count 5, count becomes 2 and two bytes
                // are copied.
                count = (int)(Length - this._position);
            }
            if (count <= 0)
            {
                return 0;
            }
            System.Buffer.BlockCopy(this._buf, (int)this._position, buffer, offset, count);
            this._position += count;
            return count;

        }
        public override long Seek(long offset, System.IO.SeekOrigin origin)
        {
            long seekpos = 0L;
            switch (origin)
            {
                case System.IO.SeekOrigin.Begin:
                    seekpos = offset;
                    break;

                case System.IO.SeekOrigin.End:
                    // From End the offset is normally zero or negative; Length 10 with offset -3
                    // gives position 7.
                    seekpos = Length + offset;
                    break;

                case System.IO.SeekOrigin.Current:
                    seekpos = _position + offset;
                    break;

                default:
                    throw new ArgumentException();
            }
            // Seeking past Length is rejected, unlike Position, which takes any value; seeking to
            // exactly Length is the end of the stream.
            if (seekpos < 0 || seekpos > Length)
            {
                throw new ArgumentException();
            }
            _position = seekpos;
            return seekpos;
        }
        public override void SetLength(long value)
        {
            throw new System.InvalidOperationException();
        }
        public override void Write(byte[] buffer, int offset, int count)
        {
            throw new System.InvalidOperationException();
        }

        #region ICloneable Members

        public object Clone()
        {
            // The clone shares _buf but starts at position 0 whatever this stream's position is,
            // so the two streams are read independently.
            return new CloneableMemoryStream(_buf);
        }

        #endregion
    }
}
