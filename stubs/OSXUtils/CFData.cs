// Stand-in for macOS CoreFoundation's CFData: a managed byte array behind a handle.
using System;

namespace OSXUtils
{
    public class CFData
    {
        readonly CFRef _ref;

        /// <summary>
        /// Wraps data the caller does not own (from a Get function).
        /// </summary>
        public CFData(IntPtr handle)
        {
            _ref = new CFRef(handle, true);
        }

        /// <summary>
        /// A copy of the bytes, or null for a handle that holds no data.
        /// </summary>
        public byte[] GetAllBytes()
        {
            var bytes = _ref.Value as byte[];
            return bytes == null ? null : (byte[])bytes.Clone();
        }
    }
}
