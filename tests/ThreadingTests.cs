/*
 * Tests the threading helpers, using single-thread FIFOThreadPool instances as places to run code.
 * CallingThread captures where code ran and posts, sends and times work back there;
 * CallingThreadEvent runs each handler on the context it was added from; FIFOThreadPool runs work
 * in order, keeps stats and drops queued work on dispose; RequestProcessorThreadPool keeps one
 * request's work serial; WorkQueue hands out high-priority items first. On and Done bound each
 * wait by Wait, 5000 ms, so a hang fails the test instead of stalling it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Eldelin.Tests
{
    public class ThreadingTests
    {
        const int Wait = 5000;

        static T Done<T>(Task<T> t)
        {
            // Fails rather than hangs if the task does not finish within Wait.
            Assert.True(t.Wait(Wait));
            return t.Result;
        }

        // Runs f on the pool's thread and hands back its result.
        static T On<T>(FIFOThreadPool pool, Func<T> f)
        {
            var tcs = new TaskCompletionSource<T>();
            // f runs on the pool's thread; the caller gets its result once the task completes.
            pool.Enqueue(() => tcs.SetResult(f()));
            return Done(tcs.Task);
        }

        static int Tid { get { return Environment.CurrentManagedThreadId; } }

        [Fact]
        public void CallingThreadPostsAndTimersRunOnTheCapturedThread()
        {
            using (var pool = new FIFOThreadPool(1))
            {
                int pooltid = On(pool, () => Tid);
                // Captured on the pool thread, so ct posts back to that thread.
                CallingThread ct = On(pool, () => CallingThread.Current);
                var posted = new TaskCompletionSource<int>();
                var oneshot = new TaskCompletionSource<int>();
                var stopped = new TaskCompletionSource<int>();
                int ticks = 0;
                ct.Post(() => posted.SetResult(Tid));
                ct.AddOneShotTimer(10, () => oneshot.SetResult(Tid));
                // The handler returns true on the third tick; && short-circuits, so TrySetResult
                // runs only then.
                ct.AddPeriodicTimer(TimeSpan.FromMilliseconds(15), () => ++ticks == 3 && stopped.TrySetResult(Tid));

                Assert.Equal(new[] { pooltid, pooltid, pooltid }, new[] { Done(posted.Task), Done(oneshot.Task), Done(stopped.Task) });
                // At 15 ms intervals, 100 ms would bring several more ticks; ticks still being 3
                // shows that returning true stopped the timer. ticks is read on the pool thread,
                // where the timer ran.
                Thread.Sleep(100);
                Assert.Equal(3, On(pool, () => ticks));

                // Without a context, Send runs on the thread pool and returns when it is done, throwing what it threw.
                var nocx = new CallingThread(null, Tid);
                int ran = 0;
                nocx.Send(() => { Thread.Sleep(20); ran = Tid; });
                // ran is set once Send returns, and to a thread other than the caller's.
                Assert.True(ran != 0 && ran != Tid);
                // Called from a Task.Run thread; the exception thrown inside comes back out of
                // Send.
                Assert.IsType<InvalidOperationException>(Done(Task.Run(() => Record.Exception(() => nocx.Send(() => throw new InvalidOperationException())))));
                // A CallingThread equals Current when it has the same context and thread id;
                // IsInvokeRequired is false here and true for ct, which was captured on the pool
                // thread.
                Assert.True(nocx == CallingThread.Current && nocx.Equals((object)CallingThread.Current) && !nocx.IsInvokeRequired);
                Assert.True(nocx != ct && ct.IsInvokeRequired && nocx.GetHashCode() != ct.GetHashCode());
            }
        }

        [Fact]
        public void CallingThreadEventRunsEachHandlerOnTheContextItWasAddedFrom()
        {
            using (var a = new FIFOThreadPool(1))
            using (var b = new FIFOThreadPool(1))
            {
                var ev = new CallingThreadEvent<Action<string>>();
                var seen = new BlockingCollection<string>();
                Action<string> ha = s => seen.Add("a" + Tid + s);
                Action<string> hb = s => seen.Add("b" + Tid + s);
                // Each handler is added from its own pool's thread, so each is tied to that pool's
                // context.
                int ta = On(a, () => { ev.Add(ha); return Tid; });
                int tb = On(b, () => { ev.Add(hb); return Tid; });
                // Invokes the event and waits for n outputs, sorted because the two pools run at
                // the same time.
                string[] Fire(int n, string arg)
                {
                    ev.Invoke(h => h(arg));
                    var got = new string[n];
                    for (int i = 0; i < n; i++)
                    {
                        Assert.True(seen.TryTake(out got[i], Wait));
                    }
                    Array.Sort(got);
                    return got;
                }

                Assert.Equal(new[] { "a" + ta + "1", "b" + tb + "1" }, Fire(2, "1"));
                // Removing matches the context too: from here (no context) nothing goes.
                ev.Remove(ha);
                Assert.Equal(new[] { "a" + ta + "2", "b" + tb + "2" }, Fire(2, "2"));
                // Removed from a's thread, ha goes.
                On(a, () => { ev.Remove(ha); return 0; });
                Assert.Equal(new[] { "b" + tb + "3" }, Fire(1, "3"));
                // No handler ran more often than counted.
                Assert.Empty(seen);
            }
        }

        class ObservedPool : FIFOThreadPool
        {
            public ObservedPool() : base(1) { }
            /// <summary>
            /// _lock and _isdisposed are base-class fields a subclass can read.
            /// </summary>
            public bool Disposed { get { lock (_lock) return _isdisposed; } }
        }

        [Fact]
        public void FIFOThreadPoolRunsInOrderCountsAndDisposeDropsQueuedWork()
        {
            var pool = new ObservedPool();
            var order = new List<int>();
            var gate = new ManualResetEventSlim();
            var started = new ManualResetEventSlim();
            // The first item blocks on gate, so the next five queue behind it.
            pool.Enqueue(() => { started.Set(); gate.Wait(Wait); order.Add(0); });
            for (int i = 1; i <= 5; i++)
            {
                int n = i;
                pool.Enqueue(() => order.Add(n));
            }
            Assert.True(started.Wait(Wait));
            var busy = pool.Stats;
            // While it blocks: five queued, one busy thread, none idle.
            Assert.Equal((5, 1, 0), (busy.QueueDepth, busy.BusyThreadCount, busy.IdleThreadCount));
            // Makes the first item take at least 30 ms so the stats show it.
            Thread.Sleep(30);
            gate.Set();
            Assert.True(SpinWait.SpinUntil(() => pool.Stats.WorkItemsProcessed == 6, Wait));
            Assert.Equal(new[] { 0, 1, 2, 3, 4, 5 }, order);

            var s = pool.Stats;
            // The first item took 30 ms or more and the others less; the last items waited at
            // least that long in the queue.
            Assert.True(s.QueueDepth == 0 && s.MaxProcessingTime >= 30 && s.MinProcessingTime < 30 && s.MaxWaitTime >= 30);
            pool.ResetStats();
            // After ResetStats nothing is counted and the average wait is NaN.
            Assert.True(pool.Stats.WorkItemsProcessed == 0 && double.IsNaN(pool.Stats.AverageWaitTime));
            // AllTimeStats still has all 6, and the earlier snapshot busy stays at 0, so Stats
            // hands back a snapshot.
            Assert.Equal(6, pool.AllTimeStats.WorkItemsProcessed);
            Assert.Equal(0, busy.WorkItemsProcessed);

            gate.Reset();
            started.Reset();
            pool.Enqueue(() => { started.Set(); gate.Wait(Wait); });
            pool.Enqueue(() => order.Add(6));
            Assert.True(started.Wait(Wait));
            // Dispose runs on another thread so the test thread is free to open the gate.
            var disposing = Task.Run(() => { pool.Dispose(); return true; });
            // The pool is marked disposed while the first item is still blocked.
            Assert.True(SpinWait.SpinUntil(() => pool.Disposed, Wait));
            gate.Set();
            Assert.True(Done(disposing));
            // order.Add(6) never ran, so Dispose dropped the queued item.
            Assert.Equal(6, order.Count);
        }

        [Fact]
        public void FIFOThreadPoolReportsExceptionsAndResumesAwaitsOnThePool()
        {
            using (var pool = new FIFOThreadPool(1))
            {
                var errors = new List<Exception>();
                pool.UnhandledException += e => errors.Add(e);
                int pooltid = On(pool, () => Tid);
                // The exception goes to UnhandledException, and the pool goes on to the next item.
                pool.Enqueue(() => throw new InvalidOperationException("boom"));
                var after = new TaskCompletionSource<int>();
                pool.Enqueue(async () =>
                {
                    // The continuation after the await comes back on the pool's thread.
                    await Task.Delay(10);
                    after.SetResult(Tid);
                });
                Assert.Equal(pooltid, Done(after.Task));
                Assert.Equal("boom", Assert.Single(errors).Message);
            }
        }

        [Fact]
        public void RequestProcessorRunsOneRequestsWorkSeriallyAndReportsItsExceptions()
        {
            using (var pool = new RequestProcessorThreadPool<string>(4))
            {
                var errors = new List<string>();
                pool.UnhandledRequestException += (r, e) => { lock (errors) errors.Add(r + ":" + e.Message); };
                pool.UnhandledException += e => { lock (errors) errors.Add("pool:" + e.Message); };

                int active = 0, maxactive = 0, steps = 0;
                // Each step yields, then marks itself active for 1 ms; had two branches
                // overlapped, maxactive would exceed 1.
                async Task Branch()
                {
                    for (int i = 0; i < 20; i++)
                    {
                        await Task.Yield();
                        maxactive = Math.Max(maxactive, Interlocked.Increment(ref active));
                        Thread.Sleep(1);
                        Interlocked.Decrement(ref active);
                        // steps is counted without Interlocked; reaching 60 = 3 × 20 with
                        // maxactive 1 shows that the steps ran one at a time.
                        steps++;
                    }
                }
                var done = new TaskCompletionSource<bool>();
                pool.Enqueue("serial", async () =>
                {
                    await Task.WhenAll(Branch(), Branch(), Branch());
                    done.SetResult(true);
                });
                Assert.True(Done(done.Task));
                Assert.Equal((60, 1), (steps, maxactive));

                // A synchronous and an asynchronous throw are both reported through
                // UnhandledRequestException with their request key; sorted because their order is
                // not fixed.
                pool.Enqueue("sync", () => throw new InvalidOperationException("now"));
                pool.Enqueue("async", async () =>
                {
                    await Task.Yield();
                    throw new InvalidOperationException("later");
                });
                Assert.True(SpinWait.SpinUntil(() => { lock (errors) return errors.Count == 2; }, Wait));
                errors.Sort();
                Assert.Equal(new[] { "async:later", "sync:now" }, errors);
            }
        }

        [Fact]
        public void WorkQueueHandsOutHighFirstInFifoOrderAndWaitsForAnItem()
        {
            var q = new WorkQueue<string>();
            q.Enqueue("l1");
            q.EnqueueHigh("h1");
            q.Enqueue("l2");
            q.EnqueueHigh("h2");
            // The snapshot lists high items first, each group in the order it was enqueued.
            Assert.Equal(new[] { "h1", "h2", "l1", "l2" }, q.WorkItemsSnapshot);
            var got = new List<string>();
            string s;
            // TimeSpan.Zero makes Dequeue return false at once when the queue is empty.
            while (q.Dequeue(out s, TimeSpan.Zero))
            {
                got.Add(s);
            }
            Assert.Equal(new[] { "h1", "h2", "l1", "l2" }, got);

            var sw = System.Diagnostics.Stopwatch.StartNew();
            Assert.False(q.Dequeue(out s, TimeSpan.FromMilliseconds(50)));
            // An empty queue waits out the timeout, allowing 5 ms of timer slack, and leaves s
            // null.
            Assert.True(sw.ElapsedMilliseconds >= 45 && s == null);
            Task.Run(() => { Thread.Sleep(30); q.Enqueue("late"); });
            // Dequeue wakes when another thread enqueues during the wait.
            Assert.True(q.Dequeue(out s, TimeSpan.FromSeconds(5)));
            Assert.Equal("late", s);
        }
    }
}
