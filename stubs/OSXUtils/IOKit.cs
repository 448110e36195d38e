// Stand-in for macOS IOKit power sources: an in-memory list of sources that only SetPowerSources changes.
using System;
using System.Collections.Generic;

namespace OSXUtils
{
    public static class IOKit
    {
        public delegate void IOPowerSourceCallbackType(IntPtr context);

        const string PowerSourceStateKey = "Power Source State";

        /// <summary>
        /// A snapshot of the power sources: one name and one description per source.
        /// </summary>
        class PowerSourcesInfo : IHoldsHandles
        {
            public IntPtr[] Sources;
            public IntPtr[] Descriptions;

            public IEnumerable<IntPtr> Handles
            {
                get
                {
                    foreach (var h in Sources)
                        yield return h;
                    foreach (var h in Descriptions)
                        yield return h;
                }
            }
        }

        static readonly object _lock = new object();
        static string[] _states = new string[0];
        static readonly List<IntPtr> _notifications = new List<IntPtr>();

        /// <summary>
        /// For tests: replaces the power sources, one per given "Power Source State" value ("AC
        /// Power", "Battery Power"; null leaves the key out); none means no battery, i.e. on AC.
        /// Then calls, in this thread, every notification source that is in a run loop.
        /// </summary>
        public static void SetPowerSources(params string[] states)
        {
            var fire = new List<RunLoopSource>();
            lock (_lock)
            {
                _states = states == null ? new string[0] : (string[])states.Clone();
                _notifications.RemoveAll(h => !(CFHandles.Get(h) is RunLoopSource));
                foreach (var h in _notifications)
                {
                    var src = CFHandles.Get(h) as RunLoopSource;
                    if (src != null && src.Scheduled)
                        fire.Add(src);
                }
            }
            foreach (var src in fire)
                src.Perform();
        }

        /// <summary>
        /// A new run loop source (the caller owns it) that calls callback(context) whenever the
        /// power sources change, once it has been added to a run loop.
        /// </summary>
        public static IntPtr IOPSNotificationCreateRunLoopSource(IOPowerSourceCallbackType callback, IntPtr context)
        {
            var handle = CFHandles.Add(new RunLoopSource { Perform = () => callback(context) });
            lock (_lock)
                _notifications.Add(handle);
            return handle;
        }

        /// <summary>
        /// A snapshot of the current power sources; the caller releases it.
        /// </summary>
        public static IntPtr IOPSCopyPowerSourcesInfo()
        {
            string[] states;
            lock (_lock)
                states = _states;
            var info = new PowerSourcesInfo { Sources = new IntPtr[states.Length], Descriptions = new IntPtr[states.Length] };
            for (int i = 0; i < states.Length; i++)
            {
                info.Sources[i] = CFHandles.Add("InternalBattery-" + i);
                var description = new Dictionary<string, string>();
                if (states[i] != null)
                    description[PowerSourceStateKey] = states[i];
                info.Descriptions[i] = CFHandles.Add(description);
            }
            return CFHandles.Add(info);
        }

        /// <summary>
        /// A new array (the caller releases it) of the snapshot's power sources.
        /// </summary>
        public static IntPtr IOPSCopyPowerSourcesList(IntPtr blob)
        {
            var info = CFHandles.Get(blob) as PowerSourcesInfo;
            return CFHandles.AddArray(info == null ? new IntPtr[0] : info.Sources);
        }

        /// <summary>
        /// The description of one of the snapshot's power sources, owned by the snapshot;
        /// IntPtr.Zero when ps is not one of them.
        /// </summary>
        public static IntPtr IOPSGetPowerSourceDescription(IntPtr blob, IntPtr ps)
        {
            var info = CFHandles.Get(blob) as PowerSourcesInfo;
            if (info == null)
                return IntPtr.Zero;
            int i = Array.IndexOf(info.Sources, ps);
            return i < 0 ? IntPtr.Zero : info.Descriptions[i];
        }
    }
}
