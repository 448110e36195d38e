using System.Collections.Generic;
using System.Diagnostics;

namespace Base
{
    /// <summary>
    /// Named timers: Start(name) begins one on the calling thread, End(name) traces the time since
    /// then. Timers are per thread, so the same name may run on several threads at once.
    /// </summary>
    public static class ST
    {
        [System.ThreadStatic]
        private static Dictionary<string, long> _started;

        public static void Start(string name)
        {
            if (_started == null)
                _started = new Dictionary<string, long>();
            _started[name] = Stopwatch.GetTimestamp();
        }

        /// <summary>
        /// An End without a matching Start on this thread does nothing.
        /// </summary>
        public static void End(string name)
        {
            long start;
            if (_started == null || !_started.TryGetValue(name, out start))
                return;
            _started.Remove(name);
            var elapsed = Stopwatch.GetElapsedTime(start);
            Log.WriteTrace("[st] " + name + ": " + elapsed.TotalMilliseconds.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture) + "ms");
        }
    }
}
