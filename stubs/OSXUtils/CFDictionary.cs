// Stand-in for macOS CoreFoundation's CFDictionary: a managed string dictionary behind a handle.
using System;
using System.Collections.Generic;

namespace OSXUtils
{
    public class CFDictionary : IDisposable
    {
        readonly CFRef _ref;

        /// <summary>
        /// Wraps a dictionary the caller does not own (from a Get function).
        /// </summary>
        public CFDictionary(IntPtr handle)
        {
            _ref = new CFRef(handle, true);
        }

        /// <summary>
        /// Sets value and returns true when the dictionary holds a string under key; otherwise
        /// leaves value as it was.
        /// </summary>
        public bool TryGetString(string key, ref string value)
        {
            var dict = _ref.Value as Dictionary<string, string>;
            string s;
            if (dict == null || !dict.TryGetValue(key, out s) || s == null)
                return false;
            value = s;
            return true;
        }

        public void Dispose()
        {
            _ref.Release();
        }
    }
}
