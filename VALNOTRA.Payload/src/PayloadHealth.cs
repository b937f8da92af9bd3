using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using VALNOTRA.Control.Health;
using VALNOTRA.DirectX;
using VALNOTRA.DirectX.Api;
using VALNOTRA.EQ2.Memory;

namespace VALNOTRA.Payload
{
    // Built-in health checks for the payload process.  Results are recorded here as each startup phase
    // already verifies something; the health runner runs on whatever is current, leaving checks that have
    // not run yet as not run.  Verification stays in the phase that owns it, so the check cannot disagree
    // with the pipeline and this stays the only adapter that knows the payload's layout.
    internal static class PayloadHealth
    {
        public const string IdBuild = "offsets.build";
        public const string IdAccessors = "offsets.accessors";
        public const string IdDataGlobals = "offsets.dataGlobals";
        public const string IdFieldSanity = "offsets.fieldSanity";
        public const string IdConfigFiles = "config.files";
        public const string IdControlPipe = "control.pipe";
        public const string IdPublished = "offsets.published";
        public const string IdDxDevice = "dx.device";

        /// <summary>
        /// Gate guards the in-memory state and is held only briefly; WriteGate serializes report
        /// file writes so two runs cannot interleave on disk without blocking recorders.
        /// </summary>
        private static readonly object Gate = new object();
        private static readonly object WriteGate = new object();
        private static readonly Dictionary<string, HealthCheckResult> Recorded =
            new Dictionary<string, HealthCheckResult>(StringComparer.Ordinal);
        private static string _gameBuild = "";
        private static string _payloadDir;
        private static bool _controlPipeUp;
        private static HealthReport _last;
        /// <summary>
        /// 0 until Start first runs, then 1 for the life of the process; set through
        /// Interlocked.Exchange and read with Volatile.Read.
        /// </summary>
        private static int _started;

        // Disagreements of published heals are kept across runs, so rebuilding the check does not forget
        // an earlier disagreement and flip the check from failed to ok on its own.
        private static readonly List<PublishedHealDisagreement> PublishedDisagreements =
            new List<PublishedHealDisagreement>();
        /// <summary>
        /// Sum of Checked across every confirmed outcome since the last reset; it only grows.
        /// </summary>
        private static int _publishedConfirmed;
        /// <summary>
        /// Passed to CoalescedWork, so a burst of device events rewrites the DX check at most once
        /// per second.
        /// </summary>
        internal const int DxMinRewriteMs = 1000;


        // Health is a report, not a gate: the payload is expected to carry on after disabling the affected
        // feature, so a build mismatch is Degraded and never escalates to Failed here.
        internal static HealthCheckResult MapBuildCheck(OffsetBuildCheck live, OffsetBuildCheck effective)
        {
            // A null effective check means the phase never ran; it is reported with an empty
            // build.
            if (effective == null)
                return new HealthCheckResult(IdBuild, HealthStatus.Degraded, "the offset build check did not run",
                    gameBuild: "");
            string build = effective.LiveBuild ?? "";
            if (!effective.Known)
                return new HealthCheckResult(IdBuild, HealthStatus.Degraded, effective.Message, gameBuild: build);
            if (effective.Match)
            {
                // The effective config is reconciled from the bundled default when that had to replace the
                // file.  If the file had matched the bundled reading there would be nothing to say; naming
                // the mismatched pair keeps self-healing loud without misreporting a healthy state.
                bool reconciledFile = live != null && live.Known && !live.Match;
                // Example: a file validated against build A while the client runs B is replaced,
                // the effective check matches B, and the result is Healed with
                // validatedAgainstBuild A -> B.
                return new HealthCheckResult(IdBuild,
                    reconciledFile ? HealthStatus.Healed : HealthStatus.Ok, effective.Message, gameBuild: build,
                    healed: reconciledFile
                        ? new[] { new HealedChange("validatedAgainstBuild", live.ValidatedBuild ?? "", build) }
                        : null);
            }
            return new HealthCheckResult(IdBuild, HealthStatus.Degraded, effective.Message, gameBuild: build);
        }

        // An offset that is present but drifted is distinct from one that was not found: a not-found
        // accessor fails the check, while drift is healed or degrades it.
        internal static HealthCheckResult MapAccessorSweep(OverlayCounts c, IReadOnlyList<(string Field, long OldRva, long NewRva)> applied, string gameBuild = "")
        {
            // A null list is treated as no heals applied.
            applied = applied ?? Array.Empty<(string, long, long)>();
            // RVAs are shown as uppercase hex, e.g. 4660 becomes 0x1234.
            var healed = applied.Select(a => new HealedChange(a.Field, "0x" + a.OldRva.ToString("X"), "0x" + a.NewRva.ToString("X"))).ToList();
            // Only the null-counts path can report Ok or Healed without any scan figures.
            if (c == null) // inconclusive: the module did not enumerate, so nothing was scanned against it
                return new HealthCheckResult(IdAccessors, healed.Count > 0 ? HealthStatus.Healed : HealthStatus.Ok,
                    healed.Count > 0 ? healed.Count + " offset(s) restored from the saved heal" : "no sweep needed", gameBuild: gameBuild, healed: healed);
            string summary = $"{c.Match} match, {c.Drift} drift, {c.NotFound} not found, {c.Ambiguous} ambiguous of {c.Derived}";
            HealthStatus status;
            // Precedence: any not-found fails; unapplied drift or ambiguity degrades; applied
            // drift or a heal marks healed; only a clean sweep is Ok.
            if (c.NotFound > 0) status = HealthStatus.Failed;
            else if (c.CarriedDrift > 0 || c.Ambiguous > 0) status = HealthStatus.Degraded;
            else if (c.Drift > 0 || healed.Count > 0) status = HealthStatus.Healed;
            else status = HealthStatus.Ok;
            // Example: "10 match, 2 drift, 0 not found, 0 ambiguous of 12; applied 2 heal(s)".
            string detail = summary + (healed.Count > 0 ? "; applied " + healed.Count + " heal(s)" : "") +
                            (c.CarriedDrift > 0 ? "; " + c.CarriedDrift + " drift not applied" : "");
            return new HealthCheckResult(IdAccessors, status, detail, gameBuild: gameBuild, healed: healed);
        }

        internal static HealthCheckResult MapDataGlobals(int match, int drift, int other, int total, IReadOnlyList<(string Field, long OldRva, long NewRva)> applied, string gameBuild = "")
        {
            applied = applied ?? Array.Empty<(string, long, long)>();
            var healed = applied.Select(a => new HealedChange(a.Field, "0x" + a.OldRva.ToString("X"), "0x" + a.NewRva.ToString("X"))).ToList();
            string summary = $"{match} match, {drift} drift, {other} other of {total}";
            HealthStatus status;
            // Healed needs a heal for every drifted global and nothing else off; drift 3 with 2
            // heals, or any other, stays Degraded.
            if (drift == 0 && other == 0) status = HealthStatus.Ok;
            else if (drift > 0 && healed.Count >= drift && other == 0) status = HealthStatus.Healed;
            else status = HealthStatus.Degraded;
            return new HealthCheckResult(IdDataGlobals, status, summary + (healed.Count > 0 ? "; applied " + healed.Count : ""), gameBuild: gameBuild, healed: healed);
        }

        internal static HealthCheckResult MapFieldSanity(bool ok, bool inconclusive, string message, bool revertedHeal, string gameBuild = "")
        {
            // Checked before ok, so an inconclusive result never reports Ok.
            if (inconclusive)
                return new HealthCheckResult(IdFieldSanity, HealthStatus.Degraded, "not conclusively in-world yet", gameBuild: gameBuild);
            if (ok)
                return new HealthCheckResult(IdFieldSanity, HealthStatus.Ok, message ?? "", gameBuild: gameBuild);
            return new HealthCheckResult(IdFieldSanity, HealthStatus.Failed,
                (revertedHeal ? "heals reverted: " : "") + (message ?? "field sanity failed"), gameBuild: gameBuild);
        }

        internal enum ConfigFileForm { Missing, Plain, Protected }

        internal static HealthCheckResult MapConfigFiles(ConfigFileForm offsets, ConfigFileForm signatures)
        {
            // The launcher writes either both files in their plain form or both as .enc through the user-scope
            // path, so a mixed pair is a launcher fault rather than something the payload could produce.
            bool offsetsPresent = offsets != ConfigFileForm.Missing;
            bool sigsPresent = signatures != ConfigFileForm.Missing;
            if (offsetsPresent && sigsPresent)
            {
                // A mixed pair is still Ok but names each form, e.g. "offsets plain, signatures
                // protected".
                string form = offsets == ConfigFileForm.Protected && signatures == ConfigFileForm.Protected
                    ? "protected"
                    : offsets == ConfigFileForm.Plain && signatures == ConfigFileForm.Plain
                        ? "plain"
                        : "offsets " + offsets.ToString().ToLowerInvariant() + ", signatures " + signatures.ToString().ToLowerInvariant();
                return new HealthCheckResult(IdConfigFiles, HealthStatus.Ok,
                    "eq2-offsets.json and accessor-signatures.json present (" + form + ")");
            }
            var missing = new List<string>();
            if (!offsetsPresent) missing.Add("eq2-offsets.json");
            if (!sigsPresent) missing.Add("accessor-signatures.json");
            // No built-in fallback: the launcher always writes both, so a missing file is a launcher fault
            // and offsets stay disabled.
            return new HealthCheckResult(IdConfigFiles,
                offsetsPresent ? HealthStatus.Degraded : HealthStatus.Failed,
                "missing: " + string.Join(", ", missing));
        }

        internal static ConfigFileForm ResolveConfigFile(Func<string, bool> fileExists, string path)
        {
            // Plain wins when both exist; the .enc form is consulted only when the plain file is
            // absent.
            if (fileExists(path)) return ConfigFileForm.Plain;
            if (fileExists(path + ".enc")) return ConfigFileForm.Protected;
            return ConfigFileForm.Missing;
        }

        // A published heal that confirms is routine and says nothing; one that fails to take is the first
        // sign that the published value was wrong on this client.  This check leaves the value in the health
        // report so it can be rolled back.
        internal static HealthCheckResult MapPublished(int confirmed, IReadOnlyList<PublishedHealDisagreement> disagreements, string gameBuild = "")
        {
            disagreements = disagreements ?? Array.Empty<PublishedHealDisagreement>();
            if (disagreements.Count == 0)
                return new HealthCheckResult(IdPublished, HealthStatus.Ok,
                    confirmed + " published offset value(s) confirmed in-world",
                    gameBuild: gameBuild);
            var changes = disagreements.Select(d => new HealedChange(d.Field, "0x" + d.Published.ToString("X"),
                d.Now == null ? "" : "0x" + d.Now.Value.ToString("X"))).ToList();
            string detail = "published offset value(s) failed on this client: " +
                string.Join(", ", disagreements.Select(d => d.Field + " (" + (d.How.Length > 0 ? d.How : "none") + ")")) +
                " | next: the published value is reported so it can be rolled back; this client keeps running on its fallback";
            return new HealthCheckResult(IdPublished, HealthStatus.Failed, detail, gameBuild: gameBuild, healed: changes);
        }

        // Keep every disagreement seen for each heal and replace the check, so a late outcome from an
        // asynchronous re-check does not lose an earlier one.  Counting keeps the healthy summary an exact
        // account of every value checked.
        internal static void RecordPublished(PublishedHealOutcome o)
        {
            try
            {
                if (o == null) return;
                HealthCheckResult check;
                lock (Gate)
                {
                    if (o.Confirmed) _publishedConfirmed += o.Checked;
                    foreach (var d in o.Disagreements)
                        if (!PublishedDisagreements.Exists(x => x.Field == d.Field && x.Published == d.Published))
                            PublishedDisagreements.Add(d);
                    check = MapPublished(_publishedConfirmed, PublishedDisagreements.ToList(), _gameBuild);
                }
                Record(check);
                // The report is rewritten on the thread pool so the caller does not wait on the
                // run or file write; any failure is dropped.
                Task.Run(() => { try { Run("startup", HealthRunKind.Cheap); } catch { } });
            }
            catch { }
        }

        internal static HealthCheckResult MapControlPipe(bool listening, string pipeName)
        {
            if (!listening)
                return new HealthCheckResult(IdControlPipe, HealthStatus.Failed, "the control server is not running");
            return new HealthCheckResult(IdControlPipe, HealthStatus.Ok, "listening on " + pipeName);
        }

        internal static HealthCheckResult MapDxDevice(bool dxgi, bool present1, bool d3d9, DeviceHealthState state)
        {
            var hooks = new List<string>();
            if (dxgi) hooks.Add("dxgi");
            if (present1) hooks.Add("present1");
            if (d3d9) hooks.Add("d3d9");
            string hooksDetail = hooks.Count == 0 ? "no DirectX hook installed" : "hooks: " + string.Join(", ", hooks);
            // Any state other than Removed or Lost reads as healthy in the detail.
            string st = state == DeviceHealthState.Removed ? "removed" : state == DeviceHealthState.Lost ? "lost" : "healthy";
            // Device loss and hook installation are independent facts: a device can be Healthy before the
            // hooks install, and an installed hook set can be paired with a removed device.
            var status = hooks.Count > 0 && state == DeviceHealthState.Healthy ? HealthStatus.Ok : HealthStatus.Degraded;
            return new HealthCheckResult(IdDxDevice, status, hooksDetail + "; device " + st);
        }

        internal static void AttachDxDevice(DirectXHookManager mgr)
        {
            try
            {
                if (mgr == null) return;
                // Recorded once immediately so the check exists before any device event arrives.
                RecordDxDevice(mgr);
                var work = new CoalescedWork(() => RecordDxDevice(mgr), DxMinRewriteMs);
                // The handler only signals; mapping, recording and the cheap run happen on the
                // pool.
                mgr.DeviceHealthChanged += _ => work.Signal();
            }
            catch { }
        }

        private static void RecordDxDevice(DirectXHookManager mgr)
        {
            try
            {
                Record(MapDxDevice(mgr.IsD3D11HookInstalled, mgr.IsPresent1Hooked, mgr.IsD3D9HookInstalled,
                    mgr.DeviceHealth.State));
                // Hook installation and device health events may arrive before the health thread has
                // started; only run once it has.
                if (Volatile.Read(ref _started) != 0) Run("on-demand", HealthRunKind.Cheap);
            }
            catch { }
        }

        // A check replaces the same check from an earlier run; a check this phase has nothing new to say
        // about is left alone.  Thread-safe because a re-check can arrive from the async health thread while
        // another phase records.
        internal static void Record(HealthCheckResult r)
        {
            if (r == null) return;
            lock (Gate)
            {
                // Keyed by Id with ordinal comparison, so only the latest result per Id is kept.
                Recorded[r.Id] = r;
                // The game build the run is annotated with is the one the build check observed.
                if (r.Id == IdBuild && !string.IsNullOrEmpty(r.GameBuild)) _gameBuild = r.GameBuild;
            }
        }

        internal static void RecordBuild(OffsetBuildCheck live, OffsetBuildCheck effective)
        {
            try { Record(MapBuildCheck(live, effective)); } catch { }
        }

        internal static void RecordAccessors(OverlayCounts c, OffsetAccessorApplier.AppliedChanges applied,
                                             OffsetAccessorApplier.AppliedChanges overlayApplied)
        {
            try
            {
                var a = new List<(string, long, long)>();
                // Both change sets go into one list; an overlay change to the same field appears
                // as a second row.
                if (applied != null) foreach (var ch in applied.Changes) a.Add((ch.Field, (long)ch.OldValue, (long)ch.NewValue));
                if (overlayApplied != null) foreach (var ch in overlayApplied.Changes) a.Add((ch.Field, (long)ch.OldValue, (long)ch.NewValue));
                Record(MapAccessorSweep(c, a, _gameBuild));
            }
            catch { }
        }

        internal static void RecordDataGlobals(int match, int drift, int other, int total, DataGlobalApplier.AppliedRvas applied)
        {
            try
            {
                var rows = new List<(string, long, long)>();
                if (applied != null) foreach (var ch in applied.Changes) rows.Add((ch.Field, ch.OldRva, ch.NewRva));
                Record(MapDataGlobals(match, drift, other, total, rows, _gameBuild));
            }
            catch { }
        }

        internal static void RecordFieldSanity(bool ok, bool inconclusive, string message, bool reverted)
        {
            try
            {
                if (inconclusive) return; // never recorded, so a later sanity check in the session still counts
                Record(MapFieldSanity(ok, inconclusive, message, reverted, _gameBuild));
                // Sanity is the one check whose result can post-date the runs that preceded it, so the
                // report is rewritten once it is known.
                Task.Run(() => { try { Run("startup", HealthRunKind.Cheap); } catch { } });
            }
            catch { }
        }

        internal static void RecordControlPipe(bool listening)
        {
            // Only the flag is kept; the pipe check is built from it at each run.
            lock (Gate) { _controlPipeUp = listening; }
        }

        internal static string AddInBuild()
        {
            try
            {
                var asm = typeof(PayloadHealth).Assembly;
                // The build metadata carries what changes between two builds that share an assembly version.
                var info = (AssemblyInformationalVersionAttribute)Attribute.GetCustomAttribute(asm, typeof(AssemblyInformationalVersionAttribute));
                // Falls back from the informational version to the assembly version, then to an
                // empty string.
                return info?.InformationalVersion ?? asm.GetName().Version?.ToString() ?? "";
            }
            catch { return ""; }
        }

        internal static List<HealthCheck> BuildChecks(Func<string, bool> fileExists, string pipeName)
        {
            string dir;
            bool pipe;
            var recorded = new List<HealthCheckResult>();
            lock (Gate)
            {
                dir = _payloadDir;
                pipe = _controlPipeUp;
                // Copied under the lock so the checks see a fixed snapshot while later records
                // proceed.
                recorded.AddRange(Recorded.Values);
            }
            var checks = new List<HealthCheck>();
            foreach (var r in recorded)
            {
                checks.Add(new HealthCheck(r.Id, true, () => r));
            }
            // Config files are re-read rather than cached, so a heal that wrote the file is reflected in the
            // next periodic run without its caller having to know the payload health layout.
            if (!string.IsNullOrEmpty(dir))
                checks.Add(new HealthCheck(IdConfigFiles, true, () => MapConfigFiles(
                    ResolveConfigFile(fileExists, Path.Combine(dir, "Config", "eq2-offsets.json")),
                    ResolveConfigFile(fileExists, Path.Combine(dir, "Config", "accessor-signatures.json")))));
            // Uses the flag captured above, so the check reflects the state when the list was
            // built.
            checks.Add(new HealthCheck(IdControlPipe, true, () => MapControlPipe(pipe, pipeName)));
            return checks;
        }

        // One run of the payload's health.  Kind decides how thorough the run is; the recorded checks and
        // config files are cheap and read every time.
        internal static HealthReport Run(string trigger, HealthRunKind kind)
        {
            string build;
            lock (Gate) { build = _gameBuild; }
            int pid = Process.GetCurrentProcess().Id;
            string dir = ReportDir();
            // On the first run, seed the previous outcome from the report already written for this
            // process id, if any.
            HealthReport lastThis;
            lock (Gate) { lastThis = _last; }
            // The report on disk for this pid is read only when nothing has run in this process
            // yet.
            if (lastThis == null && dir != null) lastThis = HealthFiles.TryReadPid(dir, pid);
            var report = HealthRunner.Run("payload", pid, trigger, kind, BuildChecks(File.Exists, PipeName()),
                build, AddInBuild(), DateTime.UtcNow,
                lastThis);
            // Stored before the file write, so the next run compares against this report whether
            // or not it reaches disk.
            lock (Gate) _last = report;
            // A null directory skips writing; the report is still returned and kept in memory.
            if (dir != null) lock (WriteGate) HealthFiles.TryWrite(dir, report);
            return report;
        }

        private static string PipeName()
        {
            try { return PayloadEntry.ControlPipeNameForHealth(); }
            catch { return ""; }
        }

        private static string ReportDir()
        {
            try
            {
                return PayloadEntry.LogDirFor(
                    Environment.GetEnvironmentVariable("YS_LOCAL_STATE_DIR"),
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
            }
            catch { return null; }
        }

        // The periodic pass is the trace an operator has of how this instance's offsets behaved while
        // running; the schedule guarantees one full run a day regardless of game build changes.
        internal static void Start(string payloadDir)
        {
            // The directory is updated on every call, even after the thread is running.
            lock (Gate) { _payloadDir = payloadDir; }
            // Only the first call starts the thread.
            if (Interlocked.Exchange(ref _started, 1) != 0) return;
            new Thread(() =>
            {
                try
                {
                    // A new process starts on the schedule its predecessor left behind instead of forcing a
                    // full run.
                    string root = ReportDir();
                    var own = root != null ? HealthFiles.TryReadPid(root, Environment.ProcessId) : null;
                    // The prior report is the one ranked first by Item3 descending across all
                    // processes; this pid's own report is used only when none is found.
                    var prior = root != null ? HealthFiles.ReadAll(root).OrderByDescending(x => x.Item3).Select(x => x.Item1).FirstOrDefault() : null;
                    string build; lock (Gate) build = _gameBuild;
                    string reason;
                    var at = HealthSchedule.AtStart(prior ?? own, build, out reason);
                    Run(reason, at);
                    // When the start run was not full, the daily clock continues from the earlier
                    // report's last full run, or from DateTime's default when there is none.
                    DateTime lastFull = at == HealthRunKind.Full ? DateTime.UtcNow : ((prior ?? own)?.LastFullUtc ?? default);
                    while (true)
                    {
                        // This loop only asks HealthSchedule every 10 minutes whether a full run
                        // is due; cheap runs come from recorded events.
                        Thread.Sleep(TimeSpan.FromMinutes(10));
                        if (HealthSchedule.OnTick(lastFull, DateTime.UtcNow) == HealthRunKind.Full)
                        {
                            Run("daily", HealthRunKind.Full);
                            lastFull = DateTime.UtcNow;
                        }
                    }
                }
                catch { }
            }) { IsBackground = true, Name = "VALNOTRA.Health" }.Start();
        }

        // The manual command's result, as JSON or as a readable summary.
        internal static string RunOnDemandSummary(bool json)
        {
            // Always a full run, and its report is written like any other.
            var r = Run("on-demand", HealthRunKind.Full);
            return json ? r.ToJson() : HealthSummary.Format(r);
        }

        internal static void ResetForTests()
        {
            // _started is not reset, so a thread started earlier keeps running.
            lock (Gate) { Recorded.Clear(); _gameBuild = ""; _payloadDir = null; _controlPipeUp = false; _last = null; PublishedDisagreements.Clear(); _publishedConfirmed = 0; }
        }
    }

}
