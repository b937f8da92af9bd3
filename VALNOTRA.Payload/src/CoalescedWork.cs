using System;
using System.Threading;
using System.Threading.Tasks;

namespace VALNOTRA.Payload
{
    // Runs a void action on the thread pool, queuing at most one invocation, so a caller on a latency-critical
    // thread can signal it without paying for the work and without stacking unbounded tasks under a burst.  A
    // signal that arrives while the pass is running causes exactly one more pass after it completes.
    internal sealed class CoalescedWork
    {
        private readonly Action _work;
        private readonly int _minIntervalMs;
        private int _queued;
        private int _dirty;

        public CoalescedWork(Action work, int minIntervalMs)
        {
            _work = work ?? throw new ArgumentNullException(nameof(work));
            // Negative intervals clamp to zero, which removes the pause between passes.
            _minIntervalMs = Math.Max(0, minIntervalMs);
        }

        public bool Busy => Volatile.Read(ref _queued) != 0;

        public void Signal()
        {
            Volatile.Write(ref _dirty, 1);
            if (Interlocked.CompareExchange(ref _queued, 1, 0) != 0) return; // an invocation is already queued
            // If queuing fails the flag is released so a later signal can try again; this signal's
            // dirty mark waits for it.
            try { Task.Run(Drain); }
            catch { Volatile.Write(ref _queued, 0); }
        }

        // Exactly one thread ever runs Drain (queued 0 -> 1 -> 0), guaranteeing a minimum interval between
        // consecutive passes.
        private void Drain()
        {
            try
            {
                // Clear BEFORE the pass so a signal that lands while it runs survives to the re-check below.
                // Signals during the pause stay dirty and simply queue one more pass.
                do
                {
                    Interlocked.Exchange(ref _dirty, 0);
                    try { _work(); } catch { }
                    // The pause runs while _queued is still 1, so signals during it only mark
                    // dirty and Busy stays true.
                    if (_minIntervalMs > 0) Thread.Sleep(_minIntervalMs);
                } while (Volatile.Read(ref _dirty) != 0);
            }
            finally
            {
                Interlocked.Exchange(ref _queued, 0);
                // A Signal can read _queued==1 and return before we drop it, so no new task is created; drain
                // again when a signal arrived after the loop ended, or it would sit until the next one.
                if (Volatile.Read(ref _dirty) != 0) Signal();
            }
        }
    }
}
