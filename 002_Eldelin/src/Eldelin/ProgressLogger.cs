/*
 * Logs progress lines for named long-running jobs, keyed by process and record names, with elapsed
 * time, average rate and, when a total is known, an estimate of the time remaining. Begin starts a
 * stopwatch and may load an expected total, Update reports against it, and End logs the final
 * line, discards the state and stores the final count in EldelinRegistry. The next Begin with the
 * same names can then estimate remaining time. Update and End need a prior Begin for the same
 * names.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;

using Base;

namespace Eldelin
{
    public static class ProgressLogger
    {
        public static void Begin(string process_name, string records_name, bool estimate_eta = true, int? total_count = null)
        {
            string progress_key = _MakeKey(process_name, records_name);

            // A key that was started and not yet ended is rejected, so Begin/End pairs for the
            // same names cannot overlap.
            if (_timers.ContainsKey(progress_key)) {
                throw new InvalidOperationException("process has already begun");
            }

            _timers[progress_key] = Stopwatch.StartNew();

            if (estimate_eta) {
                var reg = EldelinRegistry.Get("", progress_key);
                if (reg.Exists) {
                    _totalcount[progress_key] = reg.Int;
                }
            }

            // An explicit total overrides the one loaded from the registry.
            if (total_count != null) {
                _totalcount[progress_key] = (int)total_count;
            }
        }

        public static void Update(string process_name, string records_name, int progress_count, bool final = false)
        {
            string progress_key = _MakeKey(process_name, records_name);

            // Throws KeyNotFoundException when Begin was not called for these names.
            double elapsedseconds = _timers[progress_key].ElapsedMilliseconds / 1000.0;
            // The rate is truncated to whole records per second.
            int    avgrecspersecond = (int)(progress_count / elapsedseconds);

            if (final) {
                Debug.WriteTrace("[{0}] Finished processing {1:n0} {2} in {3} ({4:n0}/s).",
                                 process_name,
                                 progress_count,
                                 records_name,
                                 _FormatDuration((int)elapsedseconds),
                                 avgrecspersecond);
            } else {
                int totalcount;
                if (_totalcount.TryGetValue(progress_key, out totalcount)) {
                    // The remaining work is divided by the current rate; e.g. a total of 1000 with
                    // 250 done after 10 s gives 25/s and (1000-250)/25 = 30 s. Progress past the
                    // total clamps to zero.
                    double remainingseconds = (double)Math.Max(totalcount - progress_count, 0) / avgrecspersecond;
                    Debug.WriteTrace("[{0}] {1:n0} {2} processed in {3} ({4:n0}/s). About {5} to go.",
                                     process_name,
                                     progress_count,
                                     records_name,
                                     _FormatDuration((int)elapsedseconds),
                                     avgrecspersecond,
                                     _FormatDuration((int)remainingseconds));
                } else {
                    Debug.WriteTrace("[{0}] {1:n0} {2} processed in {3} ({4:n0}/s).",
                                     process_name,
                                     progress_count,
                                     records_name,
                                     _FormatDuration((int)elapsedseconds),
                                     avgrecspersecond);
                }
            }
        }

        public static void End(string process_name, string records_name, int final_count, bool persist_count_for_eta = true)
        {
            string progress_key = _MakeKey(process_name, records_name);

            Update(process_name, records_name, final_count, final: true);
            // Removing both entries lets Begin be called again for the same names.
            _timers.Remove(progress_key);
            _totalcount.Remove(progress_key);

            if (persist_count_for_eta) {
                // Stored under the same key that Begin reads, where it becomes the next run's
                // expected total.
                EldelinRegistry.Get("", progress_key).Int = final_count;
            }
        }

        public static string _MakeKey(string process_name, string records_name)
        {
            return string.Format("progress_{0}|{1}", process_name, records_name);
        }

        public static string _FormatDuration(int seconds)
        {
            // Whole seconds are formatted as a TimeSpan, e.g. 3725 becomes 01:02:05.
            return TimeSpan.FromSeconds(seconds).ToString();
        }

        private static Dictionary<string, Stopwatch> _timers     = new Dictionary<string, Stopwatch>();
        private static Dictionary<string, int>       _totalcount = new Dictionary<string, int>();
    }
}
