using System;
using System.Collections.Generic;

namespace VALNOTRA.Control.Health
{
    /// <summary>What a triggered run runs. <c>None</c> means don't bother: nothing
    /// changed and the last full run is fresh enough.</summary>
    public enum HealthRunKind
    {
        /// <summary>
        /// Run does not skip on None. Given None, it runs the cheap checks like Cheap, so callers
        /// must not call it at all.
        /// </summary>
        None,
        Cheap,
        Full,
    }

    /// <summary>One check. <see cref="Id"/> is the stable dotted key, unique
    /// within the check's side; <see cref="Cheap"/> decides whether a
    /// cheap run executes it; <see cref="Run"/> must not throw, but is shielded
    /// regardless.</summary>
    public sealed class HealthCheck
    {
        public string Id { get; }
        public bool Cheap { get; }
        public Func<HealthCheckResult> Run { get; }

        public HealthCheck(string id, bool cheap, Func<HealthCheckResult> run)
        {
            Id = id;
            Cheap = cheap;
            Run = run;
        }
    }

    /// <summary>
    /// Runs one side's checks into a <see cref="HealthReport"/>. One check
    /// throwing hides nothing — it becomes a <see cref="HealthStatus.Failed"/>
    /// result naming the exception, so a broken check can never be read as a
    /// clean bill of health.
    /// </summary>
    public static class HealthRunner
    {
        /// <param name="prior">
        /// The report a cheap run builds on, to stamp <see cref="HealthReport.LastFullUtc"/>
        /// (the daily schedule's memory). Null is first run.
        /// </param>
        public static HealthReport Run(
            string side,
            int pid,
            string trigger,
            HealthRunKind kind,
            IEnumerable<HealthCheck> checks,
            string gameBuild,
            string addInBuild,
            DateTime nowUtc,
            HealthReport prior = null)
        {
            // A full run stamps now. Otherwise the prior value is carried over, or default with no
            // prior, which AtStart reads as "never full" and OnTick as overdue.
            var report = new HealthReport
            {
                Side = side,
                Pid = pid,
                Trigger = trigger,
                Full = kind == HealthRunKind.Full,
                GeneratedUtc = nowUtc,
                GameBuild = gameBuild ?? "",
                AddInBuild = addInBuild ?? "",
                LastFullUtc = kind == HealthRunKind.Full ? nowUtc : prior?.LastFullUtc ?? default,
            };

            // Enumerating checks happens outside the try, so a null or throwing sequence escapes
            // Run.
            foreach (var check in checks)
            {
                // Every kind but Full, None included, skips the checks not marked cheap.
                if (kind != HealthRunKind.Full && !check.Cheap) continue;
                HealthCheckResult result;
                try
                {
                    // A null result counts as Failed, so a check can't vanish from the report.
                    result = check.Run()
                        ?? new HealthCheckResult(check.Id, HealthStatus.Failed, "check returned nothing");
                }
                catch (Exception ex)
                {
                    // Only the exception's type name and message are kept, not its stack.
                    result = new HealthCheckResult(
                        check.Id,
                        HealthStatus.Failed,
                        "the check itself failed: " + ex.GetType().Name + ": " + ex.Message);
                }

                // This only fills blanks, so a check that names its own id or builds keeps them.
                if (string.IsNullOrEmpty(result.Id)) result.Id = check.Id;
                if (string.IsNullOrEmpty(result.GameBuild)) result.GameBuild = report.GameBuild;
                if (string.IsNullOrEmpty(result.AddInBuild)) result.AddInBuild = report.AddInBuild;
                report.Checks.Add(result);
            }

            return report;
        }
    }
}
