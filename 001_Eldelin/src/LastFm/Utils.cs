/*
 * Helpers for reading last.fm XML with an XmlTextReader, where an empty element counts as absent,
 * and for re-indenting an XML string.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Xml;

namespace Eldelin.LastFm {
    public class Utils {

        /// <summary>
        /// ReadInnerXml moves the reader past the element; whitespace-only content returns null.
        /// </summary>
        public static string GetNodeText(XmlTextReader xr) {
            string ret = xr.ReadInnerXml().Trim();
            return ret.Length > 0 ? ret : null;
        }

        /// <summary>
        /// Absent text gives -1; non-numeric text makes int.Parse throw.
        /// </summary>
        public static int GetNodeInt(XmlTextReader xr) {
            string text = GetNodeText(xr);
            return text == null ? -1 : int.Parse(text);
        }

        /// <summary>
        /// Keeps only year, month and day; absent or unparsable text leaves the NullDate as newly
        /// constructed.
        /// </summary>
        public static NullDate GetNodeDate(XmlTextReader xr) {
            NullDate dt = new NullDate();
            string str = GetNodeText(xr);
            if (str != null && DateTime.TryParse(str, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d)) {
                dt.Year = d.Year; dt.Month = d.Month; dt.Day = d.Day;
            }
            return dt;
        }

        public static string PrettifyXml(string xml) {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            StringWriter sw = new StringWriter();
            XmlTextWriter xw = new XmlTextWriter(sw);
            xw.Formatting = System.Xml.Formatting.Indented;
            doc.WriteContentTo(xw);
            return sw.GetStringBuilder().ToString();
        }
    }
}
