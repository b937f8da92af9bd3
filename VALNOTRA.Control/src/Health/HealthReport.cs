using System;
using System.Collections.Generic;
using System.Linq;

namespace VALNOTRA.Control.Health
{
    /// <summary>
    /// One check's verdict. <see cref="Healed"/> is filled by checks that
    /// repaired a drifted value before reading it.
    /// </summary>
    public sealed class HealthCheckResult
    {
        public string Id { get; set; } = "";
        public HealthStatus Result { get; set; }
        public string Detail { get; set; } = "";
        public string GameBuild { get; set; } = "";
        public string AddInBuild { get; set; } = "";
        public List<HealedChange> Healed { get; set; } = new List<HealedChange>();

        public HealthCheckResult() { }

        public HealthCheckResult(string id, HealthStatus result, string detail,
            string gameBuild = "", string addInBuild = "",
            IEnumerable<HealedChange> healed = null)
        {
            // Null arguments become empty strings, so the report text and the summary never meet a
            // null.
            Id = id ?? "";
            Result = result;
            Detail = detail ?? "";
            GameBuild = gameBuild ?? "";
            AddInBuild = addInBuild ?? "";
            // The sequence is copied into a new list. Without it, Healed keeps its own empty list.
            if (healed != null) Healed = healed.ToList();
        }
    }

    public sealed class HealedChange
    {
        public string Field { get; set; } = "";
        public string OldValue { get; set; } = "";
        public string NewValue { get; set; } = "";

        public HealedChange() { }

        public HealedChange(string field, string oldValue, string newValue)
        {
            // Same null-to-empty rule as the check result.
            Field = field ?? "";
            OldValue = oldValue ?? "";
            NewValue = newValue ?? "";
        }
    }

    /// <summary>
    /// One file per process: <c>health.&lt;pid&gt;.json</c>,
    /// side <c>"payload"</c> | <c>"desktop"</c>. Overwritten at each run; the
    /// pid identifies the run, so there is no rotation. <see cref="Full"/> says
    /// whether the expensive checks ran at that point.
    /// </summary>
    public sealed class HealthReport
    {
        /// <summary>
        /// Every new report carries this in Schema by default.
        /// </summary>
        public const int CurrentSchema = 1;

        public int Schema { get; set; } = CurrentSchema;
        /// <summary>Which side wrote the report: "payload" or "desktop" (<see cref="HealthSide"/>).</summary>
        public string Side { get; set; } = HealthSide.Payload;
        /// <summary>TTL/reaper key for the payload side; 0 on the desktop side.</summary>
        public int Pid { get; set; }
        /// <summary>
        /// The runner sets this to the run's own time, not to when the file was written.
        /// </summary>
        public DateTime GeneratedUtc { get; set; }
        public string Trigger { get; set; } = HealthTrigger.Startup;
        public string GameBuild { get; set; } = "";
        public string AddInBuild { get; set; } = "";
        /// <summary>Preserved across cheap runs: what the daily schedule keys off.</summary>
        public DateTime LastFullUtc { get; set; }
        /// <summary>
        /// True only when the run also executed the checks not marked cheap.
        /// </summary>
        public bool Full { get; set; }
        /// <summary>
        /// In the order the runner visited the checks. NotOk and the summary keep that order.
        /// </summary>
        public List<HealthCheckResult> Checks { get; set; } = new List<HealthCheckResult>();

        /// <summary>Worst verdict across the checks. Ok when there are none.</summary>
        public HealthStatus Overall => Checks.Count == 0
            ? HealthStatus.Ok
            : Checks.Max(c => c.Result);

        /// <summary>Everything that is not ok, in check order.</summary>
        public IEnumerable<HealthCheckResult> NotOk => Checks.Where(c => c.Result != HealthStatus.Ok);

        public string ToJson() => HealthJson.Write(this);

        public static bool TryParse(string json, out HealthReport report)
            => HealthJson.TryRead(json, out report);
    }
}
