/*
 * An IHttpCache that stores nothing: every lookup misses with null outputs and every store is
 * ignored, so each request goes to the network.
 */
using System;

using Base;

namespace Eldelin {
    public class DummyHttpCache : IHttpCache {
        public bool TryGetCachedRequest(string url, out string etag, out ByteBuffer content) {
            etag = null;
            content = null;
            return false;
        }

        public void PutCachedRequest(
                     string url, string etag, TimeSpan? max_age, ByteBuffer content) {
        }
    }
}
