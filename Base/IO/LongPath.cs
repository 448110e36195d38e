using System.IO;

namespace Base.IO
{
    /// <summary>
    /// Path helpers; long paths need no special handling on this runtime, so these are the
    /// System.IO.Path ones.
    /// </summary>
    public static class LongPath
    {
        public static string GetFileNameWithoutExtension(string path)
        {
            return Path.GetFileNameWithoutExtension(path);
        }

        public static string GetFileName(string path)
        {
            return Path.GetFileName(path);
        }

        public static string GetDirectoryName(string path)
        {
            return Path.GetDirectoryName(path);
        }
    }
}
