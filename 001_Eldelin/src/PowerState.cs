/*
 * Tracks whether the Mac is on AC power and lets code hold off idle sleep, through one shared
 * PowerState instance. The constructor reads the current state from IOKit and registers a run-loop
 * source whose callback re-reads it, raising IsPluggedInChanged only when the value flips.
 * MusicPowerState counts running plays, asks PowerState to block sleep while any are active, and
 * allows sleep again five minutes after the last one stops.
 */
using System;
using System.Runtime.InteropServices;
using Base;
using OSXUtils;

namespace Eldelin
{
    public class PowerState
    {
        [DllImport ("roonbase", EntryPoint = "lock_idle_sleep")]
        static extern int lock_idle_sleep (string reason, out uint token);
        [DllImport ("roonbase", EntryPoint = "unlock_idle_sleep")]
        static extern int unlock_idle_sleep (uint token);

        /// <summary>
        /// Kept in a field so the delegate handed to native code stays reachable for as long as the
        /// run-loop source can call it.
        /// </summary>
        IOKit.IOPowerSourceCallbackType _delegate;

        public static PowerState Instance { get { return _instance; } } static PowerState _instance = new PowerState ();

        public bool IsPluggedIn { get; private set; }
        public event Callback<bool> IsPluggedInChanged;

        public void PreventIdleSleep (bool prevent, string reason = null)
        {
            _PreventIdleSleep (prevent, reason);
        }

        PowerState ()
        {
            IsPluggedIn = _CheckIsPluggedIn ();

            // subscribe for changes
            _delegate = _ => {
                _OnChanged (_CheckIsPluggedIn ());
            };
            CoreFoundation.CFRunLoopAddSource (RunLoopHelper.GetRunLoop (),
                                               IOKit.IOPSNotificationCreateRunLoopSource (_delegate, IntPtr.Zero),
                                               CoreFoundation.kCFRunLoopDefaultMode);
        }

        bool _CheckIsPluggedIn ()
        {
            string state = null;
            // Defaults to plugged in; with several sources, the last one that reports a state
            // string decides, and unknown states also count as plugged in.
            bool pluggedin = true;
            var data = OSXUtils.IOKit.IOPSCopyPowerSourcesInfo ();
            using (var list = new CFArray (OSXUtils.IOKit.IOPSCopyPowerSourcesList (data), false)) {
                if (list.Count == 0) {
                    // no batteries - on "ac"
                    pluggedin = true;
                } else {
                    foreach (var ps in list) {
                        using (var dict = new CFDictionary (OSXUtils.IOKit.IOPSGetPowerSourceDescription (data, ps))) {
                            if (dict.TryGetString ("Power Source State", ref state))
                            switch (state) {
                                case "AC Power": pluggedin = true; break;
                                case "Battery Power": pluggedin = false; break;
                                default: pluggedin = true; break;
                            }
                        }
                    }
                }
            }
            CoreFoundation.CFRelease (data);
            return pluggedin;
        }

        void _PreventIdleSleep (bool prevent, string reason)
        {
            if (prevent) {
                uint sleeptoken;
                // A lock already held is kept: another one would replace its token, and the
                // first lock would never be released.
                if (_sleeptoken.HasValue)
                    return;
                if (lock_idle_sleep (reason, out sleeptoken) == 0)
                    _sleeptoken = sleeptoken;
                else Log.WriteWarning ("Failed to lock idle sleep");
            }
            else {
                if (_sleeptoken.HasValue) {
                    // On a failed unlock the token is kept, so a later call can retry.
                    if (unlock_idle_sleep (_sleeptoken.Value) != 0)
                        Log.WriteWarning ("Failed to unlock idle sleep");
                    else
                        _sleeptoken = null;
                }
            }
        }

        void _OnChanged (bool newvalue)
        {
            if (IsPluggedIn != newvalue) {
                IsPluggedIn = newvalue;
                if (IsPluggedInChanged != null)
                    IsPluggedInChanged (IsPluggedIn);
            }
        }

        uint? _sleeptoken;
    }

    public class MusicPowerState
    {
        public static readonly MusicPowerState Instance = new MusicPowerState ();

        public string Message = "Music is playing";

        public void NotifyMusicStarted ()
        {
            lock (_lock) {
                // Bumping the sequence cancels any pending release timer, because that timer's
                // captured value no longer matches.
                ++_seq;
                // Only the first of overlapping plays takes the lock; if a release timer is still
                // pending, the lock is still held and PreventIdleSleep returns early.
                if (_refcnt++ == 0) {
                    Debug.WriteTrace ("[musicpowerstate] music is playing, preventing idle sleep");
                    PowerState.Instance.PreventIdleSleep (true, Message);
                }
            }
        }

        public void NotifyMusicEnded ()
        {
            int seq;
            lock (_lock) {
                if (--_refcnt == 0) {
                    seq = ++_seq;
                    // Release is delayed five minutes: if music ends with seq 3 and then starts
                    // again, _seq becomes 4, so the timer sees 3 ≠ 4 and leaves sleep blocked.
                    CallingThread.Current.AddOneShotTimer (
                        TimeSpan.FromMinutes (5), () => {
                            if (seq == _seq) {
                                Debug.WriteTrace ("[musicpowerstate] music has not been playing for 5 minutes, allowing idle sleep");
                                PowerState.Instance.PreventIdleSleep (false);
                            }
                        });
                }
            }
        }

        readonly object _lock = new object ();
        int _refcnt;
        int _seq;
    }

}
