/*
 * Keeps a disk-backed HTTP response cache in a LevelDB database with two records per URL: a URL
 * record holding the serialized CachedRequest, and a last-used index record whose value starts
 * with the entry's data length. Initialize sums those lengths into _consumedsize. PutCachedRequest
 * calls EnsureCapacity, which evicts in index-key order until the new data fits, then writes both
 * records in one batch. TryGetCachedRequest refreshes an entry's index record and uses its
 * expiration and ETag to decide what to return. A database error wipes the directory and starts
 * the cache empty.
 */
namespace Eldelin {
    public class HttpCache : Base.IHttpCache {
        /// <summary>
        /// Read once per process; when the httpcachetrace switch is present, gets, puts, refreshes
        /// and evictions are written to the debug log.
        /// </summary>
        private static bool _trace = EldelinCommandLine.Get("httpcachetrace") != null;

        /// <summary>
        /// Value stored under a URL key; the field order written by ToByteBuffer must match the
        /// order read by the ByteBuffer constructor.
        /// </summary>
        public sealed class CachedRequest {
            public Base.ByteBuffer Data { get; set; }
            public string          ETag { get; set; }
            public System.DateTime? Expiration { get; set; }
            public long            LastUsed { get; set; }

            public Base.ByteBuffer ToByteBuffer() {
                using(var stm = new Base.ByteBufferStream()) {
                    BinaryHelper.WriteByteBuffer(Data, stm);
                    BinaryHelper.WriteOptionalString(ETag, stm);
                    BinaryHelper.WriteOptionalDateTime(Expiration, stm);
                    BinaryHelper.WriteLong(LastUsed, stm);
                    return stm.Buffer.Retain();
                }
            }

            public CachedRequest() {}
            public CachedRequest(Base.ByteBuffer bb) {
                int pos = 0;
                var data = bb.Data;
                Data = BinaryHelper.ReadByteBuffer(data, ref pos);
                ETag = BinaryHelper.ReadOptionalString(data, ref pos);
                Expiration = BinaryHelper.ReadOptionalDateTime(data, ref pos);
                LastUsed = BinaryHelper.ReadLong(data, ref pos);
            }
        }

        readonly string                   _dbpath;
        readonly long                     _cachesize;
        LevelDb.Database                  _db;
        /// <summary>
        /// Sum of the Data lengths of all entries; Initialize rebuilds it, and each put and
        /// eviction adjusts it. EnsureCapacity compares it against _cachesize.
        /// </summary>
        long                              _consumedsize;
        readonly object                   _lock = new object();

        byte URL_KEY = 0x01;
        byte LASTUSED_KEY = 0x02;

        public HttpCache(string dbpath, int size_mb) {
            // Casting to long before multiplying avoids int overflow: 4096 MB gives 4294967296
            // bytes, which an int cannot hold.
            _cachesize = (long)size_mb*1024*1024;
            _dbpath = dbpath;

            try {
                Initialize();
                // The error handler is attached only after Initialize succeeds; a LevelDB failure
                // on open goes to Reset instead, which wipes the directory and attaches the
                // handler itself.
                _db.Error += ev_db_error;
            }
            catch(LevelDb.Exception e) {
                Base.Log.WriteException("broo/imagecache", e);
                Reset();
            }
        }

        void Reset() {
            lock(_lock) {
                Base.Log.WriteWarning("[httpcache] clearing cache due to corruption");
                try { System.IO.Directory.Delete(_dbpath, true); }
                catch { }
                Initialize();
                _db.Error += ev_db_error;
            }
        }

        void Initialize() {
            lock(_lock) {
                // The old handle is detached from _db before it is disposed. The Monitor lock is
                // reentrant, so Reset can call this while already holding _lock.
                if(_db != null) {
                    var tmp = _db;
                    _db = null;
                    tmp.Dispose();
                }

                _db = new LevelDb.Database(_dbpath);

                // scan for total size
                int count = 0;
                _consumedsize = 0;
                // Only the first long of each index value is read, the data length that
                // MakeLastUsedValue writes first.
                foreach (var kvp in _db.LoadPrefixedBy(new byte[] { LASTUSED_KEY })) {
                    int p = 0;
                    long size = BinaryHelper.ReadLong(kvp.Value.Data, ref p);
                    _consumedsize += size;
                    ++count;
                }
                Base.Log.WriteTrace("[httpcache] loaded {0} cache entries from {1}, current: {2}mb / {3}mb",
                                    count, _dbpath, _consumedsize / 1048576, _cachesize / 1048576);
            }
        }

        /// <summary>
        /// Builds the index key from the prefix, the ticks as eight big-endian bytes, then the
        /// UTF-8 URL. Big-endian order makes LevelDB's bytewise key order sort non-negative ticks
        /// oldest first; for example, ticks 0x0102030405060708 fill bytes 1 to 8 with 01 through
        /// 08.
        /// </summary>
        byte[] MakeLastUsedKey(long lastused, string url) {
            var key = new byte[System.Text.Encoding.UTF8.GetByteCount(url) + 9];
            key[0] = LASTUSED_KEY;
            key[1] = (byte)((lastused >> 56) & 0xff);
            key[2] = (byte)((lastused >> 48) & 0xff);
            key[3] = (byte)((lastused >> 40) & 0xff);
            key[4] = (byte)((lastused >> 32) & 0xff);
            key[5] = (byte)((lastused >> 24) & 0xff);
            key[6] = (byte)((lastused >> 16) & 0xff);
            key[7] = (byte)((lastused >>  8) & 0xff);
            key[8] = (byte)(lastused & 0xff);
            System.Text.Encoding.UTF8.GetBytes(url, 0, url.Length, key, 9);
            return key;
        }

        /// <summary>
        /// For the URL "a" the key is the two bytes 0x01 0x61.
        /// </summary>
        byte[] MakeUrlKey(string url) {
            var key = new byte[System.Text.Encoding.UTF8.GetByteCount(url) + 1];
            key[0] = URL_KEY;
            System.Text.Encoding.UTF8.GetBytes(url, 0, url.Length, key, 1);
            return key;
        }

        public bool TryGetCachedRequest(string url, out string etag, out Base.ByteBuffer content) {
            lock(_lock) {
                Base.ByteBuffer bb;
                if(_db.TryGetValue(MakeUrlKey(url), out bb)) {
                    // Runs on every hit before the expiration check, so even an expired entry that
                    // is reported as a miss moves to the newest end of the eviction order.
                    UpdateLastUsedTime(url);
                    var req = new CachedRequest(bb);
                    etag = req.ETag;
                    // With an expiration set, there are three cases. With no ETag and past expiry,
                    // the result is a miss. With an ETag and not yet expired, the returned ETag is
                    // cleared. With an ETag and past expiry, the ETag is kept alongside the
                    // content. Without an expiration, the stored ETag is returned unchanged.
                    if (req.Expiration != null) {
                        if (etag == null) {
                            if (System.DateTime.UtcNow >= req.Expiration.Value) {
                                etag = null;
                                content = null;
                                return false;
                            }
                        } else {
                            if (System.DateTime.UtcNow < req.Expiration.Value) {
                                etag = null;
                            }
                        }
                    }
                    content = req.Data;
                    if(_trace) { Debug.WriteDebug("[broker/httpcache] CACHE HIT URL={0} ETAG={1} CONTENTLENGTH={2}", url, etag, content.Length); }
                    return true;
                }

                else {
                    if(_trace) { Debug.WriteDebug("[broker/httpcache] CACHE MISS URL={0}", url); }
                    etag = null;
                    content = null;
                    return false;
                }
            }
        }

        /// <summary>
        /// The data length comes first because Initialize reads it; the URL follows.
        /// </summary>
        Base.ByteBuffer MakeLastUsedValue(string url, CachedRequest req) {
            using(var stm = new Base.ByteBufferStream()) {
                BinaryHelper.WriteLong(req.Data.Length, stm);
                BinaryHelper.WriteString(url, stm);
                return stm.Buffer.Retain();
            }
        }

        public void PutCachedRequest(string url, string etag, System.TimeSpan? max_age, Base.ByteBuffer content) {
            lock(_lock) {
                var req = new CachedRequest {
                    Data    = content,
                    ETag    = etag,
                    Expiration = max_age != null ? System.DateTime.UtcNow + max_age.Value : null,
                    LastUsed = System.DateTime.UtcNow.Ticks,
                };

                if(_trace) { Debug.WriteDebug("[broker/httpcache] PUT CACHED URL={0} ETAG={1} MAX_AGE={2} CONTENTLENGTH={3}", url, etag, max_age, content.Length); }

                Base.ByteBuffer oldbb;
                // Replacing an entry takes the old size out of _consumedsize before capacity is
                // checked, so only the new length counts against the limit.
                if(_db.TryGetValue(MakeUrlKey(url), out oldbb)) {
                    // remove old
                    var old = new CachedRequest(oldbb);
                    _consumedsize -= old.Data.Length;
                    // Its last-used key goes first, so EnsureCapacity cannot evict the old entry and
                    // take its size off a second time, and no stale index record is left to count
                    // toward size or evict the new entry later.
                    var remove = new LevelDb.WriteBatch();
                    remove.Delete(MakeLastUsedKey(old.LastUsed, url));
                    _db.Write(remove);

                    // ensure capacity
                    EnsureCapacity(content.Length);

                    // add new
                    _consumedsize += req.Data.Length;
                    if(_trace) { Debug.WriteDebug("[broker/httpcache] consumedsize => {0}", _consumedsize); }

                    var batch = new LevelDb.WriteBatch();
                    batch.Put(MakeLastUsedKey(req.LastUsed, url), MakeLastUsedValue(url, req));
                    // This put overwrites the old URL record, so it needs no separate delete.
                    batch.Put(MakeUrlKey(url), req.ToByteBuffer());
                    _db.Write(batch);
                }

                else {
                    // ensure & add new
                    EnsureCapacity(content.Length);
                    _consumedsize += req.Data.Length;
                    if(_trace) { Debug.WriteDebug("[broker/httpcache] consumedsize => {0}", _consumedsize); }

                    var batch = new LevelDb.WriteBatch();
                    batch.Put(MakeLastUsedKey(req.LastUsed, url), MakeLastUsedValue(url, req));
                    batch.Put(MakeUrlKey(url), req.ToByteBuffer());
                    _db.Write(batch);
                }
            }
        }

        /// <summary>
        /// Moves an entry to the newest end of the eviction order. It swaps the old index key for
        /// one with the current ticks and rewrites the URL record in the same batch, so both agree
        /// on LastUsed. TryGetCachedRequest calls it while holding _lock.
        /// </summary>
        public void UpdateLastUsedTime(string url) {
            Base.ByteBuffer bb;
            if (_db.TryGetValue(MakeUrlKey(url), out bb)) {
                if(_trace) { Debug.WriteDebug("[broker/httpcache] UPDATING LAST USED URL={0}", url); }
                var req = new CachedRequest(bb);
                var batch = new LevelDb.WriteBatch();

                batch.Delete(MakeLastUsedKey(req.LastUsed, url));
                req.LastUsed = System.DateTime.UtcNow.Ticks;
                batch.Put(MakeLastUsedKey(req.LastUsed, url), MakeLastUsedValue(url, req));
                batch.Put(MakeUrlKey(url), req.ToByteBuffer());

                _db.Write(batch);
            }
        }

        /// <summary>
        /// Evicts entries, oldest index key first, until _consumedsize + len is strictly below
        /// _cachesize. With a 100 MB limit, 99 MB used and len of 1 MB, 100 is not below 100, so at
        /// least one entry goes. If every entry is removed, the loop just ends and the caller
        /// stores the data anyway.
        /// </summary>
        void EnsureCapacity(long len) {
            lock(_lock) {
                if(_consumedsize + len < _cachesize) { return; }

                foreach (var kvp in _db.LoadPrefixedBy(new byte[] { LASTUSED_KEY })) {
                    if(_consumedsize + len < _cachesize) { return; }

                    // Skips the prefix byte and the eight tick bytes to recover the URL. An index
                    // record whose URL record is gone is left in place and frees nothing.
                    var url = System.Text.Encoding.UTF8.GetString(kvp.Key, 9, kvp.Key.Length - 9);
                    Base.ByteBuffer bb;
                    if(_db.TryGetValue(MakeUrlKey(url), out bb)) {
                        var req = new CachedRequest(bb);
                        _consumedsize -= req.Data.Length;
                        if(_trace) { Debug.WriteDebug("[broker/httpcache] consumedsize => {0}", _consumedsize); }
                        var batch = new LevelDb.WriteBatch();
                        if(_trace) { Debug.WriteDebug("[broker/httpcache] AT CAPACITY, DELETING URL={0}", url); }
                        batch.Delete(MakeUrlKey(url));
                        batch.Delete(kvp.Key);
                        _db.Write(batch);
                    }
                }
            }
        }

        public void Dispose() {
            _db.Dispose();
        }

        /// <summary>
        /// Any database error discards the cache and rebuilds it empty through Reset.
        /// </summary>
        void ev_db_error(LevelDb.Database db, System.Exception e) {
            Base.Log.WriteWarning("[httpcache] Clearing cache due to error: " + e.Message);
            _db.Dispose();
            Reset();
        }
    }
}
