using System;

namespace Eldelin.Web
{
    public static class HttpUtility
    {
        /// <summary>
        /// Decodes %XX escapes (as UTF-8) and '+' as a space.
        /// </summary>
        public static string UrlDecode(string s)
        {
            return System.Web.HttpUtility.UrlDecode(s);
        }
    }
}
