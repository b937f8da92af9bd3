using System;

namespace VALNOTRA.Control.Health
{
    /// <summary>
    /// When to run. Startup = cheap, plus a full run when the build changed or
    /// nothing full has ever run; 24h after the last full run, a tick
    /// becomes full. Kept pure so the interval and the edges are testable.
    /// </summary>
    public static class HealthSchedule
    {
        /// <summary>
        /// The edge is inclusive: last full at 08:00, a tick at 08:00 next day is Full, at 07:59
        /// None.
        /// </summary>
        public static readonly TimeSpan DailyInterval = TimeSpan.FromHours(24);

        /// <summary>
        /// The kind a launch (or reattach) triggers, with a trigger label for
        /// the record. <paramref name="prior"/> is the last run's report; the
        /// game's build differing from its build is a full run.
        /// </summary>
        public static HealthRunKind AtStart(HealthReport prior, string gameBuild, out string trigger)
        {
            // Default LastFullUtc means no full run on record, as a cheap run with no prior leaves
            // it.
            if (prior == null || prior.LastFullUtc == default)
            {
                trigger = HealthTrigger.Startup;
                return HealthRunKind.Full;
            }
            // An empty build is unknown and never forces a full run. The comparison ignores case.
            if (!string.IsNullOrEmpty(gameBuild)
                && !string.Equals(prior.GameBuild, gameBuild, StringComparison.OrdinalIgnoreCase))
            {
                trigger = HealthTrigger.BuildChanged;
                return HealthRunKind.Full;
            }
            trigger = HealthTrigger.Startup;
            return HealthRunKind.Cheap;
        }

        /// <summary>What a periodic tick does given when the last full run was.</summary>
        public static HealthRunKind OnTick(DateTime lastFullUtc, DateTime nowUtc)
            => nowUtc - lastFullUtc >= DailyInterval ? HealthRunKind.Full : HealthRunKind.None;
    }
}
