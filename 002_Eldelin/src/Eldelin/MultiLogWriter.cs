/*
 * Sends each log call to a set of writers in turn, and lets Freeze and Unfreeze reach the file
 * writers among them. The sequence is stored as given and enumerated afresh on every call, and an
 * exception from one writer stops delivery to the rest.
 */
using System.Collections.Generic;

using Base;

namespace Eldelin
{
    public class MultiLogWriter : ILogWriter
    {
        private IEnumerable<ILogWriter> _writers;

        public IEnumerable<ILogWriter> Writers
        {
            get
            {
                return _writers;
            }
        }

        public MultiLogWriter(IEnumerable<ILogWriter> writers)
        {
            _writers = writers;
        }

        public void WriteDebug(string s)
        {
            foreach(var w in _writers) {
                w.WriteDebug(s);
            }
        }

        public void WriteTrace(string s)
        {
            foreach(var w in _writers) {
                w.WriteTrace(s);
            }
        }

        public void WriteInfo(string s)
        {
            foreach(var w in _writers) {
                w.WriteInfo(s);
            }
        }

        public void WriteWarning(string s)
        {
            foreach(var w in _writers) {
                w.WriteWarning(s);
            }
        }

        public void WriteError(string s)
        {
            foreach(var w in _writers) {
                w.WriteError(s);
            }
        }

        public void WriteCritical(string s)
        {
            foreach(var w in _writers) {
                w.WriteCritical(s);
            }
        }

        /// <summary>
        /// Each frozen file writer closes its file and blocks later writes, so a write through this
        /// class stalls at that writer until Unfreeze.
        /// </summary>
        public void Freeze()
        {
            foreach (var w in _writers)
            {
                // Writers that are not a FileLogWriter are skipped, so they keep logging while the
                // file logs are held.
                var fileLogWriter = w as FileLogWriter;
                if (fileLogWriter != null)
                {
                    fileLogWriter.Freeze();
                }
            }
        }

        public void Unfreeze()
        {
            foreach (var w in _writers)
            {
                var fileLogWriter = w as FileLogWriter;
                if (fileLogWriter != null)
                {
                    fileLogWriter.Unfreeze();
                }
            }
        }
    }
}
