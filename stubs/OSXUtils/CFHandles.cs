// Stand-in for macOS CoreFoundation object references: IntPtr handles to managed values, with retain counts.
using System;
using System.Collections.Generic;
using System.Threading;

namespace OSXUtils
{
    /// <summary>
    /// A value that holds references to other handles; they are released with it.
    /// </summary>
    internal interface IHoldsHandles
    {
        IEnumerable<IntPtr> Handles { get; }
    }

    /// <summary>
    /// Maps the handles the stand-in hands out to managed values. A new handle holds one
    /// reference; when the last one is released the handle is freed, and so are the handles its
    /// value holds (array elements, IHoldsHandles). Unknown handles read as null and release as a
    /// no-op. Handles are never reused.
    /// </summary>
    internal static class CFHandles
    {
        class Entry
        {
            public object Value;
            public int Count;
        }

        static readonly object _lock = new object();
        static readonly Dictionary<IntPtr, Entry> _entries = new Dictionary<IntPtr, Entry>();
        static int _next;

        public static IntPtr Add(object value)
        {
            lock (_lock)
            {
                var handle = new IntPtr(++_next * 16);
                _entries.Add(handle, new Entry { Value = value, Count = 1 });
                return handle;
            }
        }

        /// <summary>
        /// A new array handle; the array takes its own reference to each element.
        /// </summary>
        public static IntPtr AddArray(params IntPtr[] items)
        {
            foreach (var item in items)
                Retain(item);
            return Add((IntPtr[])items.Clone());
        }

        public static object Get(IntPtr handle)
        {
            lock (_lock)
            {
                Entry e;
                return _entries.TryGetValue(handle, out e) ? e.Value : null;
            }
        }

        public static void Retain(IntPtr handle)
        {
            lock (_lock)
            {
                Entry e;
                if (_entries.TryGetValue(handle, out e))
                    e.Count++;
            }
        }

        public static void Release(IntPtr handle)
        {
            object value;
            lock (_lock)
            {
                Entry e;
                if (!_entries.TryGetValue(handle, out e) || --e.Count > 0)
                    return;
                _entries.Remove(handle);
                value = e.Value;
            }
            var held = value as IntPtr[] ?? (value is IHoldsHandles h ? h.Handles : null);
            if (held != null)
            {
                foreach (var item in held)
                    Release(item);
            }
        }
    }

    /// <summary>
    /// The reference a wrapper (CFString, CFArray, ...) holds: released by Dispose, or by the
    /// finalizer when the wrapper is dropped undisposed.
    /// </summary>
    internal sealed class CFRef
    {
        IntPtr _handle;

        /// <summary>
        /// retain = false adopts the caller's reference (from a Copy/Create function); true takes
        /// a new one (for a Get function's result, which the caller does not own).
        /// </summary>
        public CFRef(IntPtr handle, bool retain)
        {
            if (retain)
                CFHandles.Retain(handle);
            _handle = handle;
        }

        ~CFRef()
        {
            Release();
        }

        public IntPtr Handle
        {
            get { return _handle; }
        }

        public object Value
        {
            get
            {
                var value = CFHandles.Get(_handle);
                GC.KeepAlive(this);
                return value;
            }
        }

        public void Release()
        {
            var handle = Interlocked.Exchange(ref _handle, IntPtr.Zero);
            if (handle != IntPtr.Zero)
            {
                CFHandles.Release(handle);
                GC.SuppressFinalize(this);
            }
        }
    }
}
