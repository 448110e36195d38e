/*
 * Tests HttpCache, a disk-backed store of URL replies, each run on its own temporary directory.
 * With opens a cache there and disposes it in a finally block, so a failed assertion still closes
 * it. Replies go in through PutCachedRequest with a URL, an ETag, a max-age and a body, and come
 * out through Get, which wraps TryGetCachedRequest. The tests check replacement, the ETag and
 * expiry rules, least-recently-used eviction at a 1 MB limit, the size total surviving a reopen,
 * and recovery from a damaged database file. Dispose removes the directory afterwards.
 */
using System;
using System.IO;
using System.Linq;
using Base;
using Xunit;

namespace Eldelin.Tests
{
    public class HttpCacheTests : IDisposable
    {
        /// <summary>
        /// Two of these (819,200 bytes) fit under the 1 MB limit the eviction tests open with,
        /// while a third (1,228,800 bytes) goes over it.
        /// </summary>
        const int Kb400 = 400 * 1024;
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets a fresh Guid and its own
        /// directory.
        /// </summary>
        readonly string _path = Path.Combine(Path.GetTempPath(), "httpcache-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            // The check is needed because Directory.Delete throws when the path is missing.
            if (Directory.Exists(_path))
                Directory.Delete(_path, true);
        }

        static ByteBuffer Bytes(int size, byte fill)
        {
            // The fill byte lets a test tell entries apart by their content; for example, the
            // eviction test expects 3 as the first byte of c.
            return ByteBuffer.Get(Enumerable.Repeat(fill, size).ToArray());
        }

        static byte[] Get(HttpCache cache, string url, out string etag)
        {
            ByteBuffer content;
            // A miss returns null, so tests can assert Null, and etag is still set through the out
            // parameter.
            if (!cache.TryGetCachedRequest(url, out etag, out content))
                return null;
            // Only the first Length bytes are the content, so Take trims anything in Data past
            // them.
            return content.Data.Take(content.Length).ToArray();
        }

        void With(int mb, Action<HttpCache> body)
        {
            // mb is passed as the cache's size limit. The eviction tests use 1 and the others use
            // 10.
            var cache = new HttpCache(_path, mb);
            try
            {
                body(cache);
            }
            finally
            {
                // Disposing before the next With lets the same path be opened again, which the
                // reopen and corrupt-database tests rely on.
                cache.Dispose();
            }
        }

        [Fact]
        public void PutThenGet()
        {
            With(10, cache =>
            {
                cache.PutCachedRequest("http://x/a", null, null, ByteBuffer.Get(new byte[] { 1, 2, 3 }));
                // A second put for the same URL replaces the first, so Get returns { 4, 5 } and
                // not { 1, 2, 3 }.
                cache.PutCachedRequest("http://x/a", null, null, ByteBuffer.Get(new byte[] { 4, 5 }));
                string etag;
                Assert.Equal(new byte[] { 4, 5 }, Get(cache, "http://x/a", out etag));
                Assert.Null(etag);
                // A URL that was never stored is a miss.
                Assert.Null(Get(cache, "http://x/b", out _));
            });
        }

        [Theory]
        [InlineData(null, 60, true, null)]
        [InlineData(null, -1, false, null)]
        [InlineData("\"v1\"", 60, true, null)]
        [InlineData("\"v1\"", -1, true, "\"v1\"")]
        [InlineData("\"v1\"", null, true, "\"v1\"")]
        public void ETagAndExpiryRules(string etag, int? maxage, bool hit, string sentetag)
        {
            With(10, cache =>
            {
                // The rows work out as follows. With no ETag and 60 s, the result is a hit with no
                // ETag. With no ETag and -1 s, already expired, it is a miss. With an ETag and 60
                // s, it is a fresh hit that gives back no ETag. With an ETag and -1 s or no
                // max-age, it is still a hit, and the ETag is given back for the caller to send. A
                // null maxage becomes a null TimeSpan, meaning no max-age at all.
                cache.PutCachedRequest("http://x/a", etag, maxage == null ? (TimeSpan?)null : TimeSpan.FromSeconds(maxage.Value), Bytes(10, 7));
                string got;
                Assert.Equal(hit, Get(cache, "http://x/a", out got) != null);
                Assert.Equal(sentetag, got);
            });
        }

        [Fact]
        public void EvictsTheLeastRecentlyUsedAtCapacity()
        {
            With(1, cache =>
            {
                cache.PutCachedRequest("http://x/a", null, null, Bytes(Kb400, 1));
                cache.PutCachedRequest("http://x/b", null, null, Bytes(Kb400, 2));
                // This read makes a the most recently used entry, so when c pushes the total to
                // 1,200 KiB, b is the one evicted.
                Assert.NotNull(Get(cache, "http://x/a", out _));
                cache.PutCachedRequest("http://x/c", null, null, Bytes(Kb400, 3));

                Assert.Null(Get(cache, "http://x/b", out _));
                Assert.Equal(Kb400, Get(cache, "http://x/a", out _).Length);
                Assert.Equal(3, Get(cache, "http://x/c", out _)[0]);
            });
        }

        [Fact]
        public void ReplacingTheOldestEntryCountsItsSizeOnce()
        {
            With(1, cache =>
            {
                cache.PutCachedRequest("http://x/a", null, null, Bytes(Kb400, 1));
                cache.PutCachedRequest("http://x/b", null, null, Bytes(Kb400, 2));
                // If a's old size is counted only once, the total is b's 400 KiB plus a's new 700
                // KiB, which is 1,100 KiB and still above 1 MB. So b is evicted and the new a
                // stays.
                cache.PutCachedRequest("http://x/a", null, null, Bytes(700 * 1024, 3));

                Assert.Null(Get(cache, "http://x/b", out _));
                Assert.Equal(700 * 1024, Get(cache, "http://x/a", out _).Length);
            });
        }

        [Fact]
        public void SizeTotalIsRebuiltWhenOpenedAgain()
        {
            With(1, cache =>
            {
                cache.PutCachedRequest("http://x/a", null, null, Bytes(Kb400, 1));
                cache.PutCachedRequest("http://x/b", null, null, Bytes(Kb400, 2));
            });
            // The reopened cache must rebuild the 800 KiB already on disk. Adding c then gives
            // 1,200 KiB, which evicts the oldest entry, a. A total started at zero would let a
            // survive.
            With(1, cache =>
            {
                cache.PutCachedRequest("http://x/c", null, null, Bytes(Kb400, 3));
                Assert.Null(Get(cache, "http://x/a", out _));
                Assert.NotNull(Get(cache, "http://x/b", out _));
                Assert.NotNull(Get(cache, "http://x/c", out _));
            });
        }

        [Fact]
        public void ACorruptDatabaseIsCleared()
        {
            With(1, cache => cache.PutCachedRequest("http://x/a", null, null, Bytes(10, 1)));
            // Overwriting the CURRENT file in the cache directory makes the next open find an
            // unreadable database. The cache must then start empty and still accept writes.
            File.WriteAllText(Path.Combine(_path, "CURRENT"), "garbage");

            With(1, cache =>
            {
                Assert.Null(Get(cache, "http://x/a", out _));
                cache.PutCachedRequest("http://x/b", null, null, Bytes(10, 2));
                Assert.NotNull(Get(cache, "http://x/b", out _));
            });
        }
    }
}
