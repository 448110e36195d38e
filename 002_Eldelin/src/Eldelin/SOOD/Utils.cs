using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Eldelin.SOOD
{
    public static class Utils
    {
        /// <summary>
        /// A SOOD packet as Connection.ev_read reads it: "SOOD", version 2, the type byte (0x51
        /// query, 0x52 response), then for each entry a 1-byte key length, the UTF-8 key, a 2-byte
        /// big-endian value length (0xffff for null) and the UTF-8 value. No end marker is written;
        /// the reader also takes a zero key length as the packet's end. Keys must be 1 to 255 bytes
        /// and values shorter than 65535 bytes.
        /// </summary>
        public static byte[] Build(int type, Dictionary<string, string> map)
        {
            if (type < 0 || type > 255)
            {
                throw new ArgumentOutOfRangeException("type");
            }
            using (var ms = new MemoryStream())
            {
                ms.Write(new byte[] { (byte)'S', (byte)'O', (byte)'O', (byte)'D', 2, (byte)type }, 0, 6);
                foreach (var kv in map)
                {
                    byte[] k = Encoding.UTF8.GetBytes(kv.Key);
                    if (k.Length == 0 || k.Length > 255)
                    {
                        throw new ArgumentException("SOOD key must be 1 to 255 bytes: '" + kv.Key + "'");
                    }
                    ms.WriteByte((byte)k.Length);
                    ms.Write(k, 0, k.Length);
                    if (kv.Value == null)
                    {
                        ms.WriteByte(0xff);
                        ms.WriteByte(0xff);
                        continue;
                    }
                    byte[] v = Encoding.UTF8.GetBytes(kv.Value);
                    if (v.Length >= 0xffff)
                    {
                        throw new ArgumentException("SOOD value too long for key '" + kv.Key + "'");
                    }
                    ms.WriteByte((byte)(v.Length >> 8));
                    ms.WriteByte((byte)(v.Length & 0xff));
                    ms.Write(v, 0, v.Length);
                }
                return ms.ToArray();
            }
        }
    }
}
