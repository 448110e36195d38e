/*
 * Builds a readable, multi-line dump of an object graph through reflection. ToPrettyString starts
 * _ToString with a visited set that compares by reference. _ToString prints strings and value
 * types with ToString, lists by index, and other objects as their public instance properties and
 * fields sorted by name, recursing into each value. An object stays on the visited set only while
 * it is being printed, so a cycle shows as <circular Type>, while an object reached along two
 * separate paths is printed in full both times. Each nesting level is indented by four more
 * spaces.
 */
using Base;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Eldelin {

    public static class PP {

        /// Recursively dumps the properties and fields
        /// (and elements of any enumerables) of this object into a string.
        public static string ToPrettyString(this object o)
        {
            // Comparing by reference stops objects that override Equals from being mistaken for
            // ones already on the path.
            return _ToString(o, new HashSet<object>(new ReferenceEqualityComparer<object>()));
        }

        static string _ToString(object o, HashSet<object> visited)
        {
            if (o == null)
                return "<null>";
            if (o is string)
                return o.ToString();
            var t = o.GetType();
            if (t.IsPrimitive)
                return o.ToString();
            if (t.IsEnum)
                return o.ToString();
            // Every other struct, including user-defined ones, prints with its own ToString rather
            // than field by field.
            if (t.IsValueType)
                return o.ToString();

            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Nullable<>)) {
                if ((bool)t.GetProperty("HasValue").GetValue(o, new object[0])) {
                    return _ToString(t.GetProperty("Value").GetValue(o, new object[0]), visited);
                }
                else {
                    return "<null>";
                }
            }
            // Lists are printed by index and are on the visited set while they print, so a list
            // that contains itself is cut short.
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) {
                IList items = (IList)o;
                if (items.Count == 0)
                    return "<empty list>";
                if (!visited.Add(o))
                    return string.Format("<circular {0}>", o.GetType().Name);
                var sb = new StringBuilder();
                sb.Append(t + " {\n");

                int i = 0;
                foreach (var item in items) {
                    string value = _ToString(item, visited);
                    // Index labels are padded to 20 characters, and nested newlines are indented
                    // so that child dumps stay aligned.
                    sb.AppendFormat("    {0,-20} : {1}\n", "[" + i.ToString() + "]", value.Replace("\n", "\n    "));
                    i++;
                }

                sb.Append("}");
                visited.Remove(o);
                return sb.ToString();
            }
            if (!visited.Add(o))
                return string.Format("<circular {0}>", o.GetType().Name);

            var properties = new SortedDictionary<string, string>();
            // Interfaces are visited before the class chain, and a name already recorded is
            // skipped, so each member name keeps the first value found.
            foreach (var type in _Hierarchy(t)) {
                foreach (var pi in type.GetProperties(BindingFlags.Public | BindingFlags.Instance)) {
                    var pi_name = pi.Name;
                    // For an enumerable object, the indexer named Item is replaced by one Item[n]
                    // entry per element. The keys sort as strings, so Item[10] lists before
                    // Item[2].
                    if (pi_name == "Item"
                        && o is IEnumerable) {
                        // item []
                        int idx = 0;
                        foreach (var io in (IEnumerable)o) {
                            properties["Item[" + idx++ + "]"] = _ToString(io, visited);
                        }
                        continue;
                    }
                    else if (!properties.ContainsKey(pi_name)) {
                        string desc;
                        try {
                            desc = _ToString(pi.GetValue(o, new object[0]), visited);
                        }
                        catch (Exception e) {
                            // Reflection wraps a getter's exception in TargetInvocationException,
                            // so InnerException holds the getter's own error.
                            desc = string.Format("<error: {0}>", e.InnerException);
                        }
                        properties[pi_name] = desc;
                    }
                }
                foreach (var f in type.GetFields(BindingFlags.Public | BindingFlags.Instance)) {
                    var f_name = f.Name;
                    if (!properties.ContainsKey(f_name)) {
                        string desc;
                        try {
                            desc = _ToString(f.GetValue(o), visited);
                        }
                        catch (Exception e) {
                            desc = string.Format("<error: {0}>", e.InnerException);
                        }
                        properties[f_name] = desc;
                    }
                }
            }

            var sb_ = new StringBuilder();
            sb_.Append(t + " {\n");
            foreach (var kvp in properties) {
                var name = kvp.Key;
                var val = kvp.Value;
                sb_.AppendFormat("    {0,-20} : {1}\n", name, val.Replace("\n", "\n    "));
            }
            sb_.Append("}");
            visited.Remove(o);
            return sb_.ToString().Trim();
        }

        /// <summary>
        /// Yields every interface of t, then t itself and each base class up to and including
        /// object.
        /// </summary>
        static IEnumerable<Type> _Hierarchy(Type t)
        {
            foreach (var i in t.GetInterfaces())
                yield return i;
            while (t != null) {
                yield return t;
                t = t.BaseType;
            }
        }

    }
}
