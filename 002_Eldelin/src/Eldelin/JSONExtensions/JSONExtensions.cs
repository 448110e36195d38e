using System;
using System.Collections.Generic;
using System.Globalization;
using Base;

namespace Eldelin.JSONExtensions
{
    /// <summary>
    /// Typed reads from decoded JSON objects. GetString, GetInt and GetObject throw when the key
    /// is missing (KeyNotFoundException) or the value has the wrong type (InvalidCastException);
    /// GetOptString gives null instead.
    /// </summary>
    public static class JSONExtensionMethods
    {
        /// <summary>
        /// o must be a JDictionary (as JSON.JsonDecode returns for an object). A number or bool
        /// value is given in its JSON spelling; null stays null.
        /// </summary>
        public static string GetString(this object o, string key)
        {
            if (o == null)
            {
                throw new ArgumentNullException("o");
            }
            var d = o as JDictionary;
            if (d == null)
            {
                throw new InvalidCastException("not a JSON object: " + o.GetType());
            }
            return _ToString(key, d[key]);
        }

        public static string GetOptString(this JDictionary d, string key)
        {
            object v;
            if (!d.TryGetValue(key, out v))
            {
                return null;
            }
            return _ToString(key, v);
        }

        /// <summary>
        /// A number (or numeric string) converted to int; a fraction is rounded.
        /// </summary>
        public static int GetInt(this JDictionary d, string key)
        {
            object v = d[key];
            if (v == null || v is bool)
            {
                throw new InvalidCastException("'" + key + "' is not a number");
            }
            return Convert.ToInt32(v, CultureInfo.InvariantCulture);
        }

        public static JDictionary GetObject(this JDictionary d, string key)
        {
            var o = d[key] as JDictionary;
            if (o == null)
            {
                throw new InvalidCastException("'" + key + "' is not a JSON object");
            }
            return o;
        }

        private static string _ToString(string key, object v)
        {
            if (v == null || v is string)
            {
                return (string)v;
            }
            if (v is bool)
            {
                return (bool)v ? "true" : "false";
            }
            if (v is IFormattable && !(v is Enum))
            {
                return ((IFormattable)v).ToString(null, CultureInfo.InvariantCulture);
            }
            throw new InvalidCastException("'" + key + "' is not a string");
        }
    }
}
