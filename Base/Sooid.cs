using System;
using System.Buffers.Text;
using System.Text;

namespace Base
{
    /// <summary>
    /// An id from an outside service: a type byte and the service's own id text. Encode gives a
    /// URL-safe base64 text (no '|' or ','), which Decode turns back into the same id.
    /// </summary>
    public struct Sooid
    {
        public enum Type : byte
        {
            TrackTidal = 1,
            AlbumTidal = 2,
            TrackQobuz = 3,
            AlbumQobuz = 4,
        }

        private readonly byte _type;
        private readonly string _data;

        public Sooid(byte type, string data)
        {
            if (data == null)
                throw new ArgumentNullException("data");
            _type = type;
            _data = data;
        }

        public string StringData
        {
            get { return _data; }
        }

        public string Encode()
        {
            var text = Encoding.UTF8.GetBytes(_data ?? "");
            var bytes = new byte[text.Length + 1];
            bytes[0] = _type;
            Buffer.BlockCopy(text, 0, bytes, 1, text.Length);
            return Base64Url.EncodeToString(bytes);
        }

        /// <summary>
        /// Throws FormatException when s is not a text made by Encode.
        /// </summary>
        public static Sooid Decode(string s)
        {
            if (s == null)
                throw new ArgumentNullException("s");
            var bytes = Base64Url.DecodeFromChars(s);
            if (bytes.Length < 1)
                throw new FormatException("invalid sooid: " + s);
            var utf8 = new UTF8Encoding(false, true);
            string data;
            try
            {
                data = utf8.GetString(bytes, 1, bytes.Length - 1);
            }
            catch (ArgumentException e)
            {
                throw new FormatException("invalid sooid: " + s, e);
            }
            return new Sooid(bytes[0], data);
        }
    }
}
