// Stand-in for macOS CoreFoundation's CFString: a managed string behind a handle.
using System;

namespace OSXUtils
{
    public class CFString : IDisposable
    {
        readonly CFRef _ref;

        public CFString(string s)
        {
            _ref = new CFRef(CFHandles.Add(s), false);
        }

        /// <summary>
        /// Wraps a string the caller does not own (from a Get function).
        /// </summary>
        public CFString(IntPtr handle)
            : this(handle, true)
        {
        }

        /// <summary>
        /// retain = false takes over the caller's reference (from a Copy function); either way
        /// the wrapper releases its reference when disposed.
        /// </summary>
        public CFString(IntPtr handle, bool retain)
        {
            _ref = new CFRef(handle, retain);
        }

        public IntPtr NativePointer
        {
            get { return _ref.Handle; }
        }

        /// <summary>
        /// The string, or null for a handle that holds none.
        /// </summary>
        public override string ToString()
        {
            return _ref.Value as string;
        }

        public void Dispose()
        {
            _ref.Release();
        }
    }
}
