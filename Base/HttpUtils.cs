using System;
using System.Globalization;
using System.Net;

namespace Base
{
    /// <summary>
    /// Reads the caching headers of a response.
    /// </summary>
    public static class HttpUtils
    {
        /// <summary>
        /// The ETag header as sent (quotes included), or null when there is none.
        /// </summary>
        public static bool GetETag(WebResponse response, out string etag)
        {
            etag = response.Headers["ETag"];
            if (string.IsNullOrEmpty(etag))
            {
                etag = null;
            }
            return etag != null;
        }

        /// <summary>
        /// The max-age of the Cache-Control header; null when absent, invalid, or when no-store or
        /// no-cache forbid using the response without asking the server.
        /// </summary>
        public static bool GetCacheControlExpiration(WebResponse response, out TimeSpan? max_age)
        {
            max_age = null;
            string header = response.Headers["Cache-Control"];
            if (string.IsNullOrEmpty(header))
            {
                return false;
            }

            TimeSpan? found = null;
            foreach (string part in header.Split(','))
            {
                string directive = part.Trim();
                if (directive.Equals("no-store", StringComparison.OrdinalIgnoreCase) ||
                    directive.Equals("no-cache", StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                if (directive.StartsWith("max-age=", StringComparison.OrdinalIgnoreCase))
                {
                    string value = directive.Substring("max-age=".Length).Trim().Trim('"');
                    long seconds;
                    if (long.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out seconds))
                    {
                        // RFC 9111 caps delta-seconds at 2^31.
                        found = TimeSpan.FromSeconds(Math.Min(seconds, 2147483648L));
                    }
                }
            }

            max_age = found;
            return max_age != null;
        }
    }
}
