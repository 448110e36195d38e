using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Threading;

namespace Eldelin.Tests
{
    /// <summary>
    /// A second copy of Eldelin.Core with static state of its own, as in a program started anew:
    /// its command line, Bits (read once, in their static constructor) and Debug's cached version
    /// and ids. Base (the log, the registry's folder) is shared with the tests.
    /// </summary>
    internal sealed class FreshCore
    {
        private readonly Assembly _core = new AssemblyLoadContext(null).LoadFromAssemblyPath(typeof(Bits).Assembly.Location);

        public FreshCore(params string[] args)
        {
            Call("EldelinCommandLine", "Init", new object[] { args });
        }

        public object Call(string type, string method, params object[] args)
        {
            return _core.GetType("Eldelin." + type).GetMethod(method, args.Select(a => a.GetType()).ToArray()).Invoke(null, args);
        }

        public object Get(string type, string property)
        {
            return _core.GetType("Eldelin." + type).GetProperty(property).GetValue(null);
        }
    }

    /// <summary>
    /// Runs what is posted to it at once, so that handlers added under it (Bit.Changed) run inside
    /// the call that raises them.
    /// </summary>
    internal sealed class InlineContext : SynchronizationContext, IDisposable
    {
        private readonly SynchronizationContext _old = Current;

        public InlineContext()
        {
            SetSynchronizationContext(this);
        }

        public override void Post(SendOrPostCallback d, object state)
        {
            d(state);
        }

        public void Dispose()
        {
            SetSynchronizationContext(_old);
        }
    }

    /// <summary>
    /// Queues what is posted to it (Posted), for the test to run on its own thread; it is the
    /// current context until disposed.
    /// </summary>
    internal sealed class QueueContext : SynchronizationContext, IDisposable
    {
        private readonly SynchronizationContext _old = Current;
        public readonly BlockingCollection<Action> Posted = new BlockingCollection<Action>();

        public QueueContext()
        {
            SetSynchronizationContext(this);
        }

        public override void Post(SendOrPostCallback d, object state)
        {
            Posted.Add(() => d(state));
        }

        public void Dispose()
        {
            SetSynchronizationContext(_old);
        }
    }

    /// <summary>
    /// The lines a PassThroughDebugWriter writes ("Level: text"), readable while other threads log.
    /// </summary>
    internal sealed class LogCapture : StringWriter
    {
        public override void WriteLine(string s)
        {
            lock (this) base.WriteLine(s);
        }

        public override string ToString()
        {
            lock (this) return base.ToString();
        }

        /// <summary>
        /// The lines that contain marker, so that what other threads log does not count.
        /// </summary>
        public string[] Lines(string marker)
        {
            return ToString().Split(Environment.NewLine).Where(l => l.Contains(marker)).ToArray();
        }

        public bool WaitFor(string s)
        {
            return SpinWait.SpinUntil(() => ToString().Contains(s), 5000);
        }
    }

    internal static class TestBits
    {
        /// <summary>
        /// Sets or unsets a bit the way a bits update does (Bit.Set and Bit.Unset are internal).
        /// </summary>
        public static void Set(string name, object value, bool unset = false)
        {
            var bit = Bits.Get(name);
            var m = typeof(Bit).GetMethod(unset ? "Unset" : "Set", BindingFlags.NonPublic | BindingFlags.Instance);
            m.Invoke(bit, unset ? null : new[] { value });
        }
    }
}
