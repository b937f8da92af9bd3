/*
 * Runs a pump action or a script scheduler tick only when an optional gate allows it: a null gate
 * allows, a throwing gate blocks, and exceptions from the work are swallowed, so callers learn
 * only whether it ran.
 */
using System;

namespace VALNOTRA.Payload
{
    public static class WorldGatedPumps
    {
        public static bool Allows(Func<bool> gate)
        {
            if (gate == null) return true;
            try { return gate(); }
            catch { return false; }
        }

        public static bool TickScheduler(VALNOTRA.Scripting.Runtime.ScriptScheduler scheduler, long nowMs,
                                         Func<bool> gate, object schedLock)
        {
            if (scheduler == null) return false;
            if (!Allows(gate)) return false;
            // Ticks are serialized on schedLock, or on the scheduler itself when none is given;
            // true still means the gate allowed the tick, even if Tick threw.
            lock (schedLock ?? scheduler) { try { scheduler.Tick(nowMs); } catch { } }
            return true;
        }

        public static bool Run(Func<bool> gate, Action pump)
        {
            if (pump == null || !Allows(gate)) return false;
            try { pump(); } catch { }
            return true;
        }
    }
}
