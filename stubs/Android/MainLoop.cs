// Stand-in for Android's main thread (the main Looper and its message queue): one queue of
// actions, due now or after a delay, that the host runs on its own thread. Looper/Handler,
// View.PostDelayed, Xamarin.Forms' BeginInvokeOnMainThread/StartTimer and awaits started on the
// main thread all end up here.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Android.Stub
{
    public static class MainLoop
    {
        sealed class Item { public long Due, Seq; public Action Run; }

        static readonly object gate = new object();
        static readonly List<Item> queue = new List<Item>();
        static long seq, immediate;
        static Thread thread;

        /// <summary>Runs after each item (the Forms stand-in uses it to follow page changes).</summary>
        internal static Action AfterItem;

        static long Now => Environment.TickCount64;

        /// <summary>True on the thread that runs the loop.</summary>
        public static bool IsMainThread => thread == Thread.CurrentThread;

        /// <summary>
        /// Makes the calling thread the main thread (once) and gives it a SynchronizationContext
        /// that posts to the loop. The Run methods and the first Application/Activity call it.
        /// </summary>
        public static void Enter()
        {
            lock (gate)
            {
                if (thread == null) thread = Thread.CurrentThread;
                else if (thread != Thread.CurrentThread) return;
            }
            if (!(SynchronizationContext.Current is LoopContext))
                SynchronizationContext.SetSynchronizationContext(new LoopContext());
        }

        public static void Post(Action action) => PostDelayed(action, TimeSpan.Zero);

        public static void PostDelayed(Action action, TimeSpan delay)
        {
            if (action == null) throw new ArgumentNullException(nameof(action));
            lock (gate)
            {
                if (delay <= TimeSpan.Zero) immediate++;
                var item = new Item { Due = Now + (long)Math.Max(0, delay.TotalMilliseconds), Seq = seq++, Run = action };
                int i = queue.FindIndex(x => x.Due > item.Due);
                queue.Insert(i < 0 ? queue.Count : i, item);
                Monitor.PulseAll(gate);
            }
        }

        /// <summary>Takes out every queued action equal to the given one (same method and target).</summary>
        public static void Remove(Action action)
        {
            lock (gate) queue.RemoveAll(x => x.Run.Equals(action));
        }

        /// <summary>How many actions have been posted to run at once (not delayed) so far: the host
        /// watches it to tell when the app's threads have stopped posting back.</summary>
        public static long ImmediatePosts { get { lock (gate) return immediate; } }

        /// <summary>Number of queued actions, delayed ones included.</summary>
        public static int Pending { get { lock (gate) return queue.Count; } }

        /// <summary>Time until the next queued action is due; null when nothing is queued.</summary>
        public static TimeSpan? NextDueIn
        {
            get { lock (gate) return queue.Count == 0 ? (TimeSpan?)null : TimeSpan.FromMilliseconds(Math.Max(0, queue[0].Due - Now)); }
        }

        /// <summary>Runs every action that is due, including those they post, until none is due. Returns how many ran.</summary>
        public static int RunUntilIdle()
        {
            int n = 0;
            do
            {
                while (RunOnce(TimeSpan.Zero)) n++;
                AfterItem?.Invoke();
            } while (NextDueIn == TimeSpan.Zero);
            return n;
        }

        /// <summary>Waits up to timeout for an action to be due and runs it. False when none came.</summary>
        public static bool RunOnce(TimeSpan timeout)
        {
            Enter();
            if (!IsMainThread) throw new InvalidOperationException("The main loop runs on the thread that entered it first.");
            long end = Now + (long)timeout.TotalMilliseconds;
            Item item;
            lock (gate)
            {
                while (true)
                {
                    long now = Now;
                    if (queue.Count > 0 && queue[0].Due <= now) { item = queue[0]; queue.RemoveAt(0); break; }
                    if (now >= end) return false;
                    long wait = end - now;
                    if (queue.Count > 0) wait = Math.Min(wait, queue[0].Due - now);
                    Monitor.Wait(gate, (int)Math.Max(1, wait));
                }
            }
            item.Run();
            AfterItem?.Invoke();
            return true;
        }

        /// <summary>Runs actions as they come due for the given time (real time).</summary>
        public static void RunFor(TimeSpan time)
        {
            long end = Now + (long)time.TotalMilliseconds;
            long left;
            while ((left = end - Now) > 0) RunOnce(TimeSpan.FromMilliseconds(left));
            RunUntilIdle();
        }

        sealed class LoopContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) => MainLoop.Post(() => d(state));

            public override void Send(SendOrPostCallback d, object state)
            {
                if (IsMainThread) { d(state); return; }
                using (var done = new ManualResetEventSlim())
                {
                    MainLoop.Post(() => { try { d(state); } finally { done.Set(); } });
                    done.Wait();
                }
            }

            public override SynchronizationContext CreateCopy() => this;
        }
    }
}
