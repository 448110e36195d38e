using System;
using System.IO;
using System.Threading;

namespace Base
{
    /// <summary>
    /// A byte array with a used length and a reference count. A new buffer holds one reference;
    /// Retain adds one and Release drops one. The memory itself is left to the garbage collector,
    /// so the count only serves to catch a Release too many when EnableDiagnosticTrace is on.
    /// </summary>
    public class ByteBuffer
    {
        public static bool EnableDiagnosticTrace { get; set; }

        private byte[] _data;
        private int _length;
        private int _refcount = 1;

        private ByteBuffer(byte[] data, int length)
        {
            _data = data;
            _length = length;
        }

        /// <summary>
        /// A zero-filled buffer of the given size (new arrays are always zeroed, so clear changes
        /// nothing).
        /// </summary>
        public static ByteBuffer Get(int size, bool clear)
        {
            if (size < 0)
                throw new ArgumentOutOfRangeException("size");
            return new ByteBuffer(new byte[size], size);
        }

        /// <summary>
        /// Wraps the array without copying it.
        /// </summary>
        public static ByteBuffer Get(byte[] data)
        {
            if (data == null)
                throw new ArgumentNullException("data");
            return new ByteBuffer(data, data.Length);
        }

        public byte[] Data
        {
            get { return _data; }
        }

        /// <summary>
        /// The number of bytes in use, at most Data.Length.
        /// </summary>
        public int Length
        {
            get { return _length; }
            set
            {
                if (value < 0 || value > _data.Length)
                    throw new ArgumentOutOfRangeException("value");
                _length = value;
            }
        }

        public ByteBuffer Retain()
        {
            Interlocked.Increment(ref _refcount);
            return this;
        }

        public void Release()
        {
            var n = Interlocked.Decrement(ref _refcount);
            if (n < 0 && EnableDiagnosticTrace)
            {
                Log.WriteWarning("[bytebuffer] released more often than retained (count " + n + ", length " + _length + ")\n" + Environment.StackTrace);
            }
        }

        internal void Grow(int capacity)
        {
            if (capacity <= _data.Length)
                return;
            var data = new byte[capacity];
            Buffer.BlockCopy(_data, 0, data, 0, _length);
            _data = data;
        }
    }

    /// <summary>
    /// A write-only, seekable stream that grows as it is written. Buffer gives the bytes written
    /// so far (Length = the stream length). Disposing the stream releases its reference to the
    /// buffer, so a caller that keeps the buffer Retains it first.
    /// </summary>
    public class ByteBufferStream : Stream
    {
        private ByteBuffer _buffer = ByteBuffer.Get(256, false);
        private int _length;
        private int _position;
        private bool _disposed;

        public ByteBufferStream()
        {
            _buffer.Length = 0;
        }

        public ByteBuffer Buffer
        {
            get
            {
                _buffer.Length = _length;
                return _buffer;
            }
        }

        public override bool CanRead { get { return false; } }
        public override bool CanSeek { get { return !_disposed; } }
        public override bool CanWrite { get { return !_disposed; } }

        public override long Length { get { return _length; } }

        public override long Position
        {
            get { return _position; }
            set { Seek(value, SeekOrigin.Begin); }
        }

        public override void Flush()
        {
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException("ByteBufferStream is write-only");
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            long pos;
            switch (origin)
            {
                case SeekOrigin.Begin: pos = offset; break;
                case SeekOrigin.Current: pos = _position + offset; break;
                default: pos = _length + offset; break;
            }
            if (pos < 0 || pos > int.MaxValue)
                throw new IOException("seek position out of range");
            _position = (int)pos;
            return _position;
        }

        public override void SetLength(long value)
        {
            if (value < 0 || value > int.MaxValue)
                throw new ArgumentOutOfRangeException("value");
            _EnsureCapacity((int)value);
            if (value > _length)
                Array.Clear(_buffer.Data, _length, (int)value - _length);
            _length = (int)value;
            if (_position > _length)
                _position = _length;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (_disposed)
                throw new ObjectDisposedException("ByteBufferStream");
            ValidateBufferArguments(buffer, offset, count);
            var end = (long)_position + count;
            if (end > int.MaxValue)
                throw new IOException("stream too long");
            _EnsureCapacity((int)end);
            if (_position > _length)
                Array.Clear(_buffer.Data, _length, _position - _length);
            System.Buffer.BlockCopy(buffer, offset, _buffer.Data, _position, count);
            _position = (int)end;
            if (_position > _length)
                _length = _position;
        }

        private void _EnsureCapacity(int needed)
        {
            var capacity = _buffer.Data.Length;
            if (needed <= capacity)
                return;
            while (capacity < needed)
                capacity = capacity < 0x40000000 ? capacity * 2 : int.MaxValue;
            _buffer.Length = _length;
            _buffer.Grow(capacity);
        }

        protected override void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                _disposed = true;
                _buffer.Length = _length;
                _buffer.Release();
            }
            base.Dispose(disposing);
        }
    }
}
