using System;

namespace Base
{
    /// <summary>
    /// Store of HTTP responses keyed by URL, with the ETag and freshness lifetime they came with.
    /// </summary>
    public interface IHttpCache
    {
        /// <summary>
        /// True on a hit. A non-null etag asks the caller to revalidate the content with the server.
        /// </summary>
        bool TryGetCachedRequest(string url, out string etag, out ByteBuffer content);

        void PutCachedRequest(string url, string etag, TimeSpan? max_age, ByteBuffer content);
    }
}
