using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Base
{
    /// <summary>
    /// A JSON object.
    /// </summary>
    public class JDictionary : Dictionary<string, object>
    {
        /// <summary>
        /// The compact JSON text of this object, on one line.
        /// </summary>
        public string ToOneLine()
        {
            return JSON.JsonEncode(this);
        }

        /// <summary>
        /// The JSON text, so that two objects with the same content read as equal (Bit.Set).
        /// </summary>
        public override string ToString()
        {
            return JSON.JsonEncode(this);
        }
    }

    public class JList : List<object>
    {
        /// <summary>
        /// The JSON text, so that two lists with the same content read as equal (Bit.Set).
        /// </summary>
        public override string ToString()
        {
            return JSON.JsonEncode(this);
        }
    }

    /// <summary>
    /// Reads JSON into JDictionary, JList, string, bool, null and numbers (int when the number is
    /// integral and fits, else long, else double), and writes such values back.
    /// </summary>
    public static class JSON
    {
        private static readonly JsonWriterOptions _writeroptions = new JsonWriterOptions
        {
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        };

        /// <summary>
        /// Throws (JsonException, ArgumentNullException) when the text is not valid JSON.
        /// </summary>
        public static object JsonDecode(string json)
        {
            if (json == null)
                throw new ArgumentNullException("json");
            using (var doc = JsonDocument.Parse(json))
            {
                return _Convert(doc.RootElement);
            }
        }

        private static object _Convert(JsonElement e)
        {
            switch (e.ValueKind)
            {
                case JsonValueKind.Object:
                    var d = new JDictionary();
                    foreach (var p in e.EnumerateObject())
                        d[p.Name] = _Convert(p.Value);
                    return d;
                case JsonValueKind.Array:
                    var l = new JList();
                    foreach (var x in e.EnumerateArray())
                        l.Add(_Convert(x));
                    return l;
                case JsonValueKind.String:
                    return e.GetString();
                case JsonValueKind.Number:
                    int i;
                    if (e.TryGetInt32(out i))
                        return i;
                    long n;
                    if (e.TryGetInt64(out n))
                        return n;
                    return e.GetDouble();
                case JsonValueKind.True:
                    return true;
                case JsonValueKind.False:
                    return false;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Dictionaries become objects (keys as strings), other enumerables arrays; a value of any
        /// other type is written as its string form.
        /// </summary>
        public static string JsonEncode(object o)
        {
            using (var ms = new MemoryStream())
            {
                using (var w = new Utf8JsonWriter(ms, _writeroptions))
                {
                    _Write(w, o);
                }
                return Encoding.UTF8.GetString(ms.GetBuffer(), 0, (int)ms.Length);
            }
        }

        private static void _Write(Utf8JsonWriter w, object o)
        {
            switch (o)
            {
                case null:
                    w.WriteNullValue();
                    break;
                case string s:
                    w.WriteStringValue(s);
                    break;
                case bool b:
                    w.WriteBooleanValue(b);
                    break;
                case int i:
                    w.WriteNumberValue(i);
                    break;
                case long n:
                    w.WriteNumberValue(n);
                    break;
                case double dbl:
                    w.WriteNumberValue(dbl);
                    break;
                case float f:
                    w.WriteNumberValue(f);
                    break;
                case decimal m:
                    w.WriteNumberValue(m);
                    break;
                case short or ushort or byte or sbyte or uint:
                    w.WriteNumberValue(Convert.ToInt64(o, CultureInfo.InvariantCulture));
                    break;
                case ulong u:
                    w.WriteNumberValue(u);
                    break;
                case IDictionary dict:
                    w.WriteStartObject();
                    foreach (DictionaryEntry kv in dict)
                    {
                        w.WritePropertyName(Convert.ToString(kv.Key, CultureInfo.InvariantCulture));
                        _Write(w, kv.Value);
                    }
                    w.WriteEndObject();
                    break;
                case IEnumerable list:
                    w.WriteStartArray();
                    foreach (var x in list)
                        _Write(w, x);
                    w.WriteEndArray();
                    break;
                default:
                    w.WriteStringValue(Convert.ToString(o, CultureInfo.InvariantCulture));
                    break;
            }
        }
    }
}
