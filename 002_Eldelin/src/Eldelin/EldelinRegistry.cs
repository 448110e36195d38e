using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace Eldelin
{
    /// <summary>
    /// A persistent setting: one file per (section, name) at
    /// &lt;local application data&gt;/Registry/&lt;section&gt;/&lt;name&gt;, holding the string value.
    /// Section and name are escaped so that any string makes a safe file name.
    /// </summary>
    public class EldelinRegistry
    {
        private readonly string _section;
        private readonly string _name;

        public EldelinRegistry(string section, string name)
        {
            if (section == null)
            {
                throw new ArgumentNullException("section");
            }
            if (name == null)
            {
                throw new ArgumentNullException("name");
            }
            _section = section;
            _name = name;
        }

        public static EldelinRegistry Get(string section, string name)
        {
            return new EldelinRegistry(section, name);
        }

        public bool Exists
        {
            get { return File.Exists(_Path()); }
        }

        /// <summary>
        /// "" when the value does not exist. Setting writes a new file and renames it over the
        /// old one, so readers never see a partly written value.
        /// </summary>
        public string String
        {
            get
            {
                try
                {
                    return File.ReadAllText(_Path(), Encoding.UTF8);
                }
                catch (FileNotFoundException)
                {
                    return "";
                }
                catch (DirectoryNotFoundException)
                {
                    return "";
                }
            }
            set
            {
                string path = _Path();
                string dir = Path.GetDirectoryName(path);
                Directory.CreateDirectory(dir);
                // '%' followed by a non-hex letter never comes out of _Escape, so this cannot
                // clash with a value's file.
                string tmp = Path.Combine(dir, "%tmp." + Guid.NewGuid().ToString("N"));
                try
                {
                    File.WriteAllText(tmp, value ?? "", new UTF8Encoding(false));
                    File.Move(tmp, path, true);
                }
                finally
                {
                    if (File.Exists(tmp))
                    {
                        File.Delete(tmp);
                    }
                }
            }
        }

        /// <summary>
        /// 0 when the value does not exist or is not an integer.
        /// </summary>
        public int Int
        {
            get
            {
                int i;
                if (int.TryParse(String.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out i))
                {
                    return i;
                }
                return 0;
            }
            set
            {
                String = value.ToString(CultureInfo.InvariantCulture);
            }
        }

        public void Delete()
        {
            try
            {
                File.Delete(_Path());
            }
            catch (DirectoryNotFoundException)
            {
            }
        }

        private string _Path()
        {
            return Path.Combine(Base.Utils.GetLocalApplicationDataDirectory(), "Registry", _Escape(_section), _Escape(_name));
        }

        /// <summary>
        /// Keeps ASCII letters, digits, '-', '_' and '.'; every other UTF-8 byte becomes %XX.
        /// "" becomes "%", and "." / ".." are escaped whole.
        /// </summary>
        private static string _Escape(string s)
        {
            if (s.Length == 0)
            {
                return "%";
            }
            var sb = new StringBuilder();
            foreach (byte b in Encoding.UTF8.GetBytes(s))
            {
                char c = (char)b;
                if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '-' || c == '_' || c == '.')
                {
                    sb.Append(c);
                }
                else
                {
                    sb.Append('%').Append(b.ToString("X2"));
                }
            }
            string r = sb.ToString();
            if (r == "." || r == "..")
            {
                r = r.Replace(".", "%2E");
            }
            return r;
        }
    }
}
