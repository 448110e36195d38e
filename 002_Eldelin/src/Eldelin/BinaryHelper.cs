using System;
using System.Buffers.Binary;
using System.IO;
using System.Text;

namespace Eldelin
{
    /// <summary>
    /// Untagged binary fields, big-endian. int: 4 bytes; long: 8 bytes; string: int byte count
    /// (-1 for null) then UTF-8; ByteBuffer: int length (-1 for null) then the bytes; DateTime:
    /// ticks (long) then kind (1 byte); optional: a presence byte (0 or 1) then the value.
    /// Each ReadX reads what WriteX wrote at offset and moves offset past it; data that ends
    /// early or is malformed throws.
    /// </summary>
    public static class BinaryHelper
    {
        public static void WriteInteger(int value, Stream stm)
        {
            var b = new byte[4];
            BinaryPrimitives.WriteInt32BigEndian(b, value);
            stm.Write(b, 0, b.Length);
        }

        public static void WriteLong(long value, Stream stm)
        {
            var b = new byte[8];
            BinaryPrimitives.WriteInt64BigEndian(b, value);
            stm.Write(b, 0, b.Length);
        }

        public static void WriteString(string value, Stream stm)
        {
            if (value == null)
            {
                WriteInteger(-1, stm);
                return;
            }
            var b = Encoding.UTF8.GetBytes(value);
            WriteInteger(b.Length, stm);
            stm.Write(b, 0, b.Length);
        }

        public static void WriteOptionalString(string value, Stream stm)
        {
            stm.WriteByte(value == null ? (byte)0 : (byte)1);
            if (value != null)
            {
                WriteString(value, stm);
            }
        }

        public static void WriteOptionalDateTime(DateTime? value, Stream stm)
        {
            stm.WriteByte(value == null ? (byte)0 : (byte)1);
            if (value != null)
            {
                WriteLong(value.Value.Ticks, stm);
                stm.WriteByte((byte)value.Value.Kind);
            }
        }

        public static void WriteByteBuffer(Base.ByteBuffer value, Stream stm)
        {
            if (value == null)
            {
                WriteInteger(-1, stm);
                return;
            }
            WriteInteger(value.Length, stm);
            stm.Write(value.Data, 0, value.Length);
        }

        public static int ReadInteger(byte[] data, ref int offset)
        {
            _Need(data, offset, 4);
            int v = BinaryPrimitives.ReadInt32BigEndian(new ReadOnlySpan<byte>(data, offset, 4));
            offset += 4;
            return v;
        }

        public static long ReadLong(byte[] data, ref int offset)
        {
            _Need(data, offset, 8);
            long v = BinaryPrimitives.ReadInt64BigEndian(new ReadOnlySpan<byte>(data, offset, 8));
            offset += 8;
            return v;
        }

        public static string ReadString(byte[] data, ref int offset)
        {
            int len;
            int start = _ReadBlock(data, ref offset, out len);
            return len < 0 ? null : Encoding.UTF8.GetString(data, start, len);
        }

        public static string ReadOptionalString(byte[] data, ref int offset)
        {
            int pos = offset;
            if (!_ReadPresence(data, ref pos))
            {
                offset = pos;
                return null;
            }
            string s = ReadString(data, ref pos);
            offset = pos;
            return s;
        }

        public static DateTime? ReadOptionalDateTime(byte[] data, ref int offset)
        {
            int pos = offset;
            if (!_ReadPresence(data, ref pos))
            {
                offset = pos;
                return null;
            }
            long ticks = ReadLong(data, ref pos);
            _Need(data, pos, 1);
            byte kind = data[pos++];
            if (kind > (byte)DateTimeKind.Local)
            {
                throw new InvalidDataException("bad DateTimeKind " + kind);
            }
            var dt = new DateTime(ticks, (DateTimeKind)kind);
            offset = pos;
            return dt;
        }

        public static Base.ByteBuffer ReadByteBuffer(byte[] data, ref int offset)
        {
            int len;
            int start = _ReadBlock(data, ref offset, out len);
            return len < 0 ? null : Base.ByteBuffer.Get(data.AsSpan(start, len).ToArray());
        }

        /// <summary>
        /// Reads a length (-1 for null) and checks that its bytes follow; gives where they start
        /// and moves offset past them.
        /// </summary>
        private static int _ReadBlock(byte[] data, ref int offset, out int len)
        {
            int pos = offset;
            len = ReadInteger(data, ref pos);
            if (len < -1)
            {
                throw new InvalidDataException("bad length " + len);
            }
            int size = Math.Max(len, 0);
            _Need(data, pos, size);
            offset = pos + size;
            return pos;
        }

        private static bool _ReadPresence(byte[] data, ref int offset)
        {
            _Need(data, offset, 1);
            byte b = data[offset];
            if (b > 1)
            {
                throw new InvalidDataException("bad presence byte " + b);
            }
            offset++;
            return b == 1;
        }

        private static void _Need(byte[] data, int offset, int count)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }
            if (offset < 0 || offset > data.Length || count > data.Length - offset)
            {
                throw new EndOfStreamException("binary data ends early");
            }
        }
    }
}
