// Part of the Android stand-in: the app's main (UI) thread as a loop that the host pumps, as Android's
// main looper runs posted work and delayed work in order on one thread.
using System;
using System.Collections.Generic;
using System.Threading;

namespace AndroidHost
{
    /// <summary>
    /// A SynchronizationContext with a ready queue and a timer queue. Create it on the thread that
    /// pumps it; awaits made on that thread resume on it. An exception thrown by posted work leaves
    /// the pump, as an uncaught exception on Android's main thread ends the app.
    /// </summary>
    public sealed class MainLoop : SynchronizationContext
    {
        readonly object gate = new object();
        readonly Queue<Action> ready = new Queue<Action>();
        readonly List<KeyValuePair<DateTime, Action>> timers = new List<KeyValuePair<DateTime, Action>>();

        public MainLoop()
        {
            Thread = Thread.CurrentThread;
            SetSynchronizationContext(this);
        }

        public Thread Thread { get; }

        public bool IsOnLoopThread
        {
            get { return Thread.CurrentThread == Thread; }
        }

        public override void Post(SendOrPostCallback d, object state)
        {
            Post(() => d(state));
        }

        public override void Send(SendOrPostCallback d, object state)
        {
            if (IsOnLoopThread)
            {
                d(state);
                return;
            }
            using (ManualResetEventSlim done = new ManualResetEventSlim())
            {
                Post(() => { try { d(state); } finally { done.Set(); } });
                done.Wait();
            }
        }

        public override SynchronizationContext CreateCopy()
        {
            return this;
        }

        public void Post(Action action)
        {
            lock (gate)
            {
                ready.Enqueue(action);
                Monitor.PulseAll(gate);
            }
        }

        public void PostDelayed(TimeSpan delay, Action action)
        {
            lock (gate)
            {
                timers.Add(new KeyValuePair<DateTime, Action>(DateTime.UtcNow + delay, action));
                Monitor.PulseAll(gate);
            }
        }

        /// <summary>
        /// Runs the next piece of work that is ready or due, waiting up to maxWait for one.
        /// Returns false when none came.
        /// </summary>
        public bool RunOne(TimeSpan maxWait)
        {
            Action next = null;
            DateTime end = DateTime.UtcNow + maxWait;
            lock (gate)
            {
                while (next == null)
                {
                    DateTime now = DateTime.UtcNow;
                    if (ready.Count > 0)
                    {
                        next = ready.Dequeue();
                        break;
                    }
                    DateTime wake = end;
                    for (int i = 0; i < timers.Count; i++)
                    {
                        if (timers[i].Key <= now)
                        {
                            next = timers[i].Value;
                            timers.RemoveAt(i);
                            break;
                        }
                        if (timers[i].Key < wake)
                            wake = timers[i].Key;
                    }
                    if (next != null || now >= end)
                        break;
                    Monitor.Wait(gate, wake - now);
                }
            }
            if (next == null)
                return false;
            next();
            return true;
        }

        /// <summary>
        /// Pumps until done() holds; throws TimeoutException when it does not within the timeout.
        /// </summary>
        public void RunUntil(Func<bool> done, TimeSpan timeout)
        {
            DateTime end = DateTime.UtcNow + timeout;
            while (!done())
            {
                TimeSpan left = end - DateTime.UtcNow;
                if (left <= TimeSpan.Zero)
                    throw new TimeoutException("The main loop did not reach the awaited state in " + timeout);
                RunOne(left < TimeSpan.FromMilliseconds(50) ? left : TimeSpan.FromMilliseconds(50));
            }
        }

        /// <summary>
        /// Pumps until no work has come for the quiet time (timers due later are left waiting).
        /// </summary>
        public void RunUntilIdle(TimeSpan quiet)
        {
            while (RunOne(quiet))
            {
            }
        }

        public void RunUntilIdle()
        {
            RunUntilIdle(TimeSpan.FromMilliseconds(100));
        }
    }
}
