/*
 * Writes log lines to a file named after the source and rolls it into numbered archives once it
 * grows past a size limit. The current log is <source>_log.txt, and the archives are
 * <source>_log.01 up to the configured count, optionally gzipped, with 01 the newest. Writes and
 * Freeze share one lock, and Freeze uses a reset event to close the file and hold back every
 * writer until Unfreeze.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Threading;

using Base;

using ThreadPriority = System.Threading.ThreadPriority;

namespace Eldelin
{
    public class FileLogWriter : StreamLogWriter
    {
        public string FileName { get { return _path; } }

        private string _basepath;
        private string _path;
        private long _maxlogsize;
        private int _numlogs;
        private bool _gziplogs;

        private long _logsize;

        /// <summary>
        /// Uses the "logfiles" command-line value when it parses as an integer and 20 otherwise; a
        /// value below 2 makes the constructor throw.
        /// </summary>
        private static int LogFilesCount
        {
            get
            {
                if (EldelinCommandLine.Get("logfiles") != null && Utils.TryParseInt(EldelinCommandLine.Get("logfiles"), out var i))
                {
                    return i;
                }

                return 20;
            }
        }

        public FileLogWriter(string source, string directory) : this(source, directory, 8 * 1024 * 1024, LogFilesCount, false)
        {
        }

        public FileLogWriter(string source, string directory, long maxlogsize, int numlogs, bool gziplogs)
        {
            if(maxlogsize <= 0) {
                throw new ArgumentException("maxlogsize");
            }
            if(numlogs < 2) {
                throw new ArgumentException("numlogs");
            }

            _basepath = Path.Combine(directory, source + "_log");
            _path = _basepath + ".txt";
            _maxlogsize = maxlogsize;
            _numlogs = numlogs;
            _gziplogs = gziplogs;

            if(!Directory.Exists(directory)) {
                Directory.CreateDirectory(directory);
            }

            // A log left over from an earlier run is rolled into .01 first, so the size count of
            // zero matches an empty current file.
            if(File.Exists(_path)) {
                _Roll();
            }
        }

        private ManualResetEvent mre = new ManualResetEvent(true); // only used for freeze and unfreeze to let other threads stop logging
        private object _lock = new object();
        protected override void WriteLine(string s)
        {
            lock (_lock)
            {
                mre.WaitOne(); // block if we're frozen. since we're in the lock, nobody else should be logging while we're blocked either.
                // The file is opened on demand whenever Stream is null, in append mode with
                // read-write sharing so others can read it while it is being written.
                if (Stream == null)
                {
                    Init(File.Open(_path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite));
                }
                base.WriteLine(s);
                // Size is counted in characters of each message, not in bytes and not including
                // line endings. With the default 8 MiB limit, the roll happens on the first write
                // that takes the count past 8388608.
                _logsize += s.Length;
                if (_logsize > _maxlogsize)
                {
                    Close();
                    _Roll();
                    _logsize = 0;
                }
            }
        }

        private void _Roll()
        {
            string extension = ".txt";
            if(_gziplogs) {
                extension += ".gz";
            }

            // Shifts archives from the top down so none is overwritten before it has moved. With
            // 20 logs, .19 goes to .20 (whose old content is deleted first), then .18 to .19, and
            // so on down to .01 to .02. Every file step swallows its errors.
            for(var i = _numlogs; i >= 2; --i) {
                var target = _basepath + "." + i.ToString("00") + extension;
                var source = _basepath + "." + (i - 1).ToString("00") + extension;

                try {
                    File.Delete(target);
                } catch {}

                if(File.Exists(source)) {
                    try {
                        Utils.AtomicFileMove(source, target);
                    } catch {}
                }
            }

            try {
                File.Delete(_basepath + ".01" + extension);
            } catch {}

            try {
                Utils.AtomicFileMove(_path, _basepath + ".01.txt");
            } catch {}

            // Writes .01.txt.gz and deletes .01.txt only after the copy finishes; if compression
            // fails, the plain .01.txt stays.
            if(_gziplogs) {
                try {
                    _GZipFile(_basepath + ".01.txt");
                } catch {}
            }
        }

        private static void _GZipFile(string path)
        {
            using(var sourcestream = new FileStream(path, FileMode.Open)) {
                using(var targetstream = new FileStream(path + ".gz", FileMode.Create)) {
                    using(var zipStream = new GZipStream(targetstream, CompressionMode.Compress)) {
                        Utils.CopyStream(sourcestream, zipStream);
                    }
                }
            }

            try { File.Delete(path); } catch {}
        }

        public void Freeze()
        {
            lock (_lock)
            {
                mre.Reset();
                Close();
            }
        }

        public void Unfreeze()
        {
            // Takes no lock: a writer blocked in WaitOne is holding _lock, so locking here would
            // never return.
            mre.Set();
        }
    }
}
