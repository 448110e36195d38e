// Stand-in for macOS CoreFoundation's CFArray: a managed array of element handles behind a handle.
using System;
using System.Collections;
using System.Collections.Generic;

namespace OSXUtils
{
    public class CFArray : IDisposable, IEnumerable<IntPtr>
    {
        readonly CFRef _ref;

        /// <summary>
        /// retain = false takes over the caller's reference (from a Copy function); either way
        /// the wrapper releases its reference when disposed.
        /// </summary>
        public CFArray(IntPtr handle, bool retain)
        {
            _ref = new CFRef(handle, retain);
        }

        IntPtr[] Items
        {
            get { return _ref.Value as IntPtr[] ?? new IntPtr[0]; }
        }

        public int Count
        {
            get { return Items.Length; }
        }

        /// <summary>
        /// The element's handle; it stays owned by the array.
        /// </summary>
        public IntPtr this[int index]
        {
            get { return Items[index]; }
        }

        public IEnumerator<IntPtr> GetEnumerator()
        {
            return ((IEnumerable<IntPtr>)Items).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void Dispose()
        {
            _ref.Release();
        }
    }
}
