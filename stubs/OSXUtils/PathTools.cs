// Stand-in for macOS alias resolution: a symbolic link stands for an alias.
using System;
using System.IO;

namespace OSXUtils
{
    public static class PathTools
    {
        /// <summary>
        /// The final target of a symbolic link, else the path itself.
        /// </summary>
        public static string ResolveAlias(string path)
        {
            try
            {
                var target = File.ResolveLinkTarget(path, true);
                return target == null ? path : target.FullName;
            }
            catch (IOException)
            {
                return path;
            }
            catch (UnauthorizedAccessException)
            {
                return path;
            }
        }
    }
}
