/*
 * Wraps the LevelDB C library for one on-disk database. The Database constructor opens it,
 * TryGetValue and LoadPrefixedBy read from it, and Write applies a WriteBatch of queued puts and
 * deletes. Every native call runs under one lock that also guards Dispose, so no operation touches
 * a closed handle; after Dispose, methods throw ObjectDisposedException. Native data is copied
 * into managed arrays and freed before returning, and _TakeError turns native error strings into
 * messages. Errors after opening go to _Fail outside the lock, which raises Error or throws
 * LevelDb.Exception when nothing subscribes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Loader;

using Base;

namespace LevelDb
{
    /// <summary>
    /// A LevelDB failure: the database could not be opened, or an operation failed with no Error
    /// handler attached.
    /// </summary>
    public class Exception : System.Exception
    {
        public Exception(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Puts and deletes collected here are applied together, in order, by Database.Write.
    /// </summary>
    public class WriteBatch
    {
        /// <summary>
        /// Kept in the order added; a null value marks a delete and a non-null one a put.
        /// </summary>
        internal readonly List<KeyValuePair<byte[], byte[]>> Ops = new List<KeyValuePair<byte[], byte[]>>();

        /// <summary>
        /// Copies the first value.Length bytes of the buffer.
        /// </summary>
        public void Put(byte[] key, ByteBuffer value)
        {
            // Copying here, and cloning the key, means later changes to the caller's arrays or
            // buffer do not alter what Write sends.
            var data = new byte[value.Length];
            System.Buffer.BlockCopy(value.Data, 0, data, 0, value.Length);
            Ops.Add(new KeyValuePair<byte[], byte[]>((byte[])key.Clone(), data));
        }

        public void Delete(byte[] key)
        {
            Ops.Add(new KeyValuePair<byte[], byte[]>((byte[])key.Clone(), null));
        }
    }

    /// <summary>
    /// A LevelDB database on disk (the system libleveldb through its C API). Keys are ordered
    /// bytewise.
    /// </summary>
    public class Database : IDisposable
    {
        /// <summary>
        /// Raised when an operation fails after the database was opened; when nobody listens the
        /// operation throws LevelDb.Exception instead.
        /// </summary>
        public event Action<Database, System.Exception> Error;

        /// <summary>
        /// Zero once disposed; _CheckOpen and Dispose test it under _lock.
        /// </summary>
        IntPtr _db;
        /// <summary>
        /// Default read and write options, created only after a successful open and destroyed in
        /// Dispose.
        /// </summary>
        IntPtr _readoptions;
        IntPtr _writeoptions;
        readonly object _lock = new object();

        /// <summary>
        /// The resolving event fires only after the default probe for a name fails. This handler
        /// answers only for this assembly's leveldb imports and tries the two versioned file names
        /// in order. Returning IntPtr.Zero leaves the load to other resolvers or to the usual
        /// DllNotFoundException.
        /// </summary>
        static Database()
        {
            // Without the -dev package only the versioned library is installed.
            AssemblyLoadContext.Default.ResolvingUnmanagedDll += (Assembly assembly, string name) =>
            {
                IntPtr handle;
                if (name == Native.Lib && assembly == typeof(Database).Assembly &&
                    (NativeLibrary.TryLoad("libleveldb.so.1d", out handle) || NativeLibrary.TryLoad("libleveldb.so.1", out handle)))
                {
                    return handle;
                }
                return IntPtr.Zero;
            };
        }

        /// <summary>
        /// Opens the database at path, creating it (and its folder) when missing.
        /// </summary>
        public Database(string path)
        {
            try
            {
                // Also creates missing parent folders; I/O and permission failures are rewrapped
                // as LevelDb.Exception so callers catch one type.
                Directory.CreateDirectory(path);
            }
            catch (System.Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                throw new Exception(e.Message);
            }

            // The options matter only to leveldb_open, so the finally destroys them whether the
            // open succeeds or throws.
            IntPtr options = Native.leveldb_options_create();
            try
            {
                Native.leveldb_options_set_create_if_missing(options, 1);
                IntPtr err = IntPtr.Zero;
                // On failure the library stores a newly allocated message in err, which _TakeError
                // converts and frees.
                IntPtr db = Native.leveldb_open(options, path, ref err);
                if (err != IntPtr.Zero)
                {
                    // If this throws, _db stays zero and the read and write options are never
                    // created, so nothing is left to dispose.
                    throw new Exception(_TakeError(err));
                }
                _db = db;
            }
            finally
            {
                Native.leveldb_options_destroy(options);
            }

            _readoptions  = Native.leveldb_readoptions_create();
            _writeoptions = Native.leveldb_writeoptions_create();
        }

        public bool TryGetValue(byte[] key, out ByteBuffer value)
        {
            value = null;
            string error;
            lock (_lock)
            {
                // Checked inside the lock, so a concurrent Dispose cannot close the handle between
                // the check and the native call.
                _CheckOpen();
                IntPtr err = IntPtr.Zero;
                nuint len;
                // A missing key gives a zero pointer and no error, which ends as a false return.
                IntPtr data = Native.leveldb_get(_db, _readoptions, key, (nuint)key.Length, out len, ref err);
                error = _TakeError(err);
                if (data != IntPtr.Zero)
                {
                    // The native value is copied into a managed array and released at once, so no
                    // native memory outlives the lock.
                    value = ByteBuffer.Get(_Copy(data, len));
                    Native.leveldb_free(data);
                }
            }
            // _Fail runs after the lock is released, so an Error handler does not hold up other
            // threads. With a handler the call returns false; without one it throws.
            if (error != null)
            {
                _Fail(error);
                return false;
            }
            return value != null;
        }

        /// <summary>
        /// The records whose keys start with prefix, in key order, as they were when the call was
        /// made; later writes do not change what is returned.
        /// </summary>
        public IEnumerable<KeyValuePair<byte[], ByteBuffer>> LoadPrefixedBy(byte[] prefix)
        {
            var records = new List<KeyValuePair<byte[], ByteBuffer>>();
            string error;
            lock (_lock)
            {
                _CheckOpen();
                IntPtr it = Native.leveldb_create_iterator(_db, _readoptions);
                try
                {
                    // Seek lands on the first key at or after prefix. Because keys are ordered
                    // bytewise, all prefixed keys follow in one run, and the first key without the
                    // prefix ends it. An empty prefix matches every record.
                    for (Native.leveldb_iter_seek(it, prefix, (nuint)prefix.Length);
                         Native.leveldb_iter_valid(it) != 0;
                         Native.leveldb_iter_next(it))
                    {
                        nuint keylen, valuelen;
                        // Key and value pointers are valid only until the iterator moves, so both
                        // are copied before leveldb_iter_next.
                        byte[] key = _Copy(Native.leveldb_iter_key(it, out keylen), keylen);
                        if (!key.AsSpan().StartsWith(prefix))
                        {
                            break;
                        }
                        byte[] value = _Copy(Native.leveldb_iter_value(it, out valuelen), valuelen);
                        records.Add(new KeyValuePair<byte[], ByteBuffer>(key, ByteBuffer.Get(value)));
                    }
                    IntPtr err = IntPtr.Zero;
                    // A read error just stops the loop, so the error is fetched afterwards; with
                    // an Error handler, the records gathered so far are still returned.
                    Native.leveldb_iter_get_error(it, ref err);
                    error = _TakeError(err);
                }
                finally
                {
                    Native.leveldb_iter_destroy(it);
                }
            }
            if (error != null)
            {
                _Fail(error);
            }
            return records;
        }

        /// <summary>
        /// Applies the whole batch atomically.
        /// </summary>
        public void Write(WriteBatch batch)
        {
            string error;
            lock (_lock)
            {
                _CheckOpen();
                IntPtr wb = Native.leveldb_writebatch_create();
                try
                {
                    // Ops are replayed in their original order, so a delete after a put of the
                    // same key wins.
                    foreach (var op in batch.Ops)
                    {
                        if (op.Value == null)
                        {
                            Native.leveldb_writebatch_delete(wb, op.Key, (nuint)op.Key.Length);
                        }
                        else
                        {
                            Native.leveldb_writebatch_put(wb, op.Key, (nuint)op.Key.Length, op.Value, (nuint)op.Value.Length);
                        }
                    }
                    IntPtr err = IntPtr.Zero;
                    Native.leveldb_write(_db, _writeoptions, wb, ref err);
                    error = _TakeError(err);
                }
                finally
                {
                    // The native batch is freed whether or not the write reported an error.
                    Native.leveldb_writebatch_destroy(wb);
                }
            }
            if (error != null)
            {
                _Fail(error);
            }
        }

        /// <summary>
        /// Closes the database; calling it again does nothing.
        /// </summary>
        public void Dispose()
        {
            lock (_lock)
            {
                // Zeroing _db below makes a second call return here and makes every other method
                // fail _CheckOpen.
                if (_db == IntPtr.Zero)
                {
                    return;
                }
                Native.leveldb_close(_db);
                Native.leveldb_readoptions_destroy(_readoptions);
                Native.leveldb_writeoptions_destroy(_writeoptions);
                _db = IntPtr.Zero;
            }
        }

        void _CheckOpen()
        {
            if (_db == IntPtr.Zero)
            {
                throw new ObjectDisposedException("LevelDb.Database");
            }
        }

        void _Fail(string message)
        {
            var e = new Exception(message);
            // Copied to a local so an unsubscribe on another thread between the null check and the
            // call cannot leave a null delegate.
            var handler = Error;
            if (handler == null)
            {
                throw e;
            }
            handler(this, e);
        }

        /// <summary>
        /// Returns null when there is no error; otherwise decodes the UTF-8 message and frees the
        /// native string, so each err pointer must pass through here once.
        /// </summary>
        static string _TakeError(IntPtr err)
        {
            if (err == IntPtr.Zero)
            {
                return null;
            }
            string message = Marshal.PtrToStringUTF8(err);
            Native.leveldb_free(err);
            return message;
        }

        /// <summary>
        /// A zero length returns an empty array without reading through data.
        /// </summary>
        static byte[] _Copy(IntPtr data, nuint len)
        {
            var bytes = new byte[(int)len];
            if (bytes.Length > 0)
            {
                Marshal.Copy(data, bytes, 0, bytes.Length);
            }
            return bytes;
        }
    }

    /// <summary>
    /// P/Invoke declarations for the LevelDB C API; unsigned char flags map to byte and size_t
    /// lengths to nuint.
    /// </summary>
    static class Native
    {
        /// <summary>
        /// Must match the name the static constructor's resolver checks for.
        /// </summary>
        internal const string Lib = "leveldb";

        [DllImport(Lib)] internal static extern IntPtr leveldb_options_create();
        [DllImport(Lib)] internal static extern void leveldb_options_destroy(IntPtr options);
        [DllImport(Lib)] internal static extern void leveldb_options_set_create_if_missing(IntPtr options, byte value);
        [DllImport(Lib)] internal static extern IntPtr leveldb_open(IntPtr options, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, ref IntPtr errptr);
        [DllImport(Lib)] internal static extern void leveldb_close(IntPtr db);
        [DllImport(Lib)] internal static extern IntPtr leveldb_get(IntPtr db, IntPtr options, byte[] key, nuint keylen, out nuint vallen, ref IntPtr errptr);
        [DllImport(Lib)] internal static extern void leveldb_write(IntPtr db, IntPtr options, IntPtr batch, ref IntPtr errptr);
        [DllImport(Lib)] internal static extern IntPtr leveldb_create_iterator(IntPtr db, IntPtr options);
        [DllImport(Lib)] internal static extern void leveldb_iter_destroy(IntPtr it);
        [DllImport(Lib)] internal static extern byte leveldb_iter_valid(IntPtr it);
        [DllImport(Lib)] internal static extern void leveldb_iter_seek(IntPtr it, byte[] key, nuint keylen);
        [DllImport(Lib)] internal static extern void leveldb_iter_next(IntPtr it);
        [DllImport(Lib)] internal static extern IntPtr leveldb_iter_key(IntPtr it, out nuint keylen);
        [DllImport(Lib)] internal static extern IntPtr leveldb_iter_value(IntPtr it, out nuint vallen);
        [DllImport(Lib)] internal static extern void leveldb_iter_get_error(IntPtr it, ref IntPtr errptr);
        [DllImport(Lib)] internal static extern IntPtr leveldb_writebatch_create();
        [DllImport(Lib)] internal static extern void leveldb_writebatch_destroy(IntPtr batch);
        [DllImport(Lib)] internal static extern void leveldb_writebatch_put(IntPtr batch, byte[] key, nuint keylen, byte[] val, nuint vallen);
        [DllImport(Lib)] internal static extern void leveldb_writebatch_delete(IntPtr batch, byte[] key, nuint keylen);
        [DllImport(Lib)] internal static extern IntPtr leveldb_readoptions_create();
        [DllImport(Lib)] internal static extern void leveldb_readoptions_destroy(IntPtr options);
        [DllImport(Lib)] internal static extern IntPtr leveldb_writeoptions_create();
        [DllImport(Lib)] internal static extern void leveldb_writeoptions_destroy(IntPtr options);
        [DllImport(Lib)] internal static extern void leveldb_free(IntPtr ptr);
    }
}
