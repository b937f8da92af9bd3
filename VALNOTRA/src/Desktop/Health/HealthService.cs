using System.Globalization;
using VALNOTRA.Control.Health;
using VALNOTRA.Desktop.Services;
using VALNOTRA.Bradetro.Diagnostics;

namespace VALNOTRA.Desktop.Health;

/// <summary>
/// One running game client's own report. Separate from the Desktop's, because the two
/// sides see different things (the client reads the game; the Desktop reads its setup)
/// and merging them would let one side's "passed" cover the other's silence.
/// </summary>
public sealed record ClientHealth(int Pid, string Name, HealthReport Report);

/// <summary>The latest complete result. <see cref="HasRun"/> is false until the first run ends.</summary>
public sealed class HealthSnapshot
{
    /// <summary>
    /// RunUtc is null here, so HasRun stays false until a run finishes or Publish supplies a dated
    /// snapshot.
    /// </summary>
    public static readonly HealthSnapshot Empty = new(null, null, []);

    public HealthSnapshot(DateTime? runUtc, HealthReport? desktop, IReadOnlyList<ClientHealth> clients)
    { RunUtc = runUtc; Desktop = desktop; Clients = clients; }

    /// <summary>When the run finished, UTC. A run that has not happened is shown as such.</summary>
    public DateTime? RunUtc { get; }

    /// <summary>Null if the local run died before producing a report.</summary>
    public HealthReport? Desktop { get; }

    public IReadOnlyList<ClientHealth> Clients { get; }

    public bool HasRun => RunUtc is not null;
}

/// <summary>
/// Runs the self-checks on a fixed cadence of its own and publishes the latest snapshot.
///
/// <para>Deliberately NOT coupled to the UI-visibility permit/lease layer: a health probe is a
/// few cheap reads and a few hashes, not a scan, so it keeps its own independent cadence.</para>
/// </summary>
public sealed class HealthService : IDisposable
{
    /// <summary>
    /// This is both the timer's first delay and its period. Start also runs once immediately, so
    /// the first timed tick comes 15 minutes after that.
    /// </summary>
    public static readonly TimeSpan Interval = TimeSpan.FromMinutes(15);

    /// <summary>
    /// Check ids whose healed result names the exact client build and the exact old-to-new
    /// value. Any other check id returning healed=true is not persisted as a heal, so
    /// a future maintenance check cannot silently generate healed records.
    /// </summary>
    public static readonly IReadOnlySet<string> PublishableHealedChecks = new HashSet<string>(StringComparer.Ordinal)
    {
        "offsets.accessors",
    };

    private readonly Func<string, HealthReport?> _runDesktop;
    private readonly Func<IReadOnlyList<(int Pid, string Name)>> _clients;
    private readonly Func<int, HealthReport?> _readClient;
    private readonly Func<string> _crashDir;
    private readonly string _version;
    private readonly Func<DateTime> _now;
    private readonly Action<string>? _note;
    private readonly IUiDispatcher _ui;
    private readonly object _gate = new();
    private Task? _running;
    private Timer? _timer;
    // Fingerprints already written this session. A check that stays broken must not become a
    // new entry every 15 minutes (the fingerprint is deliberately stable across repeats and
    // drops the variable free text), so each condition is recorded once. Healed entries use
    // the prefixed fingerprint so a failure and a heal of the SAME check+build are both
    // recorded once each instead of suppressing each other.
    private readonly HashSet<string> _recorded = [];
    /// <summary>
    /// Volatile so a reader on another thread sees the newest snapshot reference without taking
    /// _gate. Each snapshot is replaced whole, never edited in place.
    /// </summary>
    private volatile HealthSnapshot _latest = HealthSnapshot.Empty;

    public HealthService(Func<string, HealthReport?> runDesktop,
                         Func<IReadOnlyList<(int Pid, string Name)>> clients,
                         Func<int, HealthReport?> readClient,
                         Func<string>? crashDir = null, string version = "",
                         Func<DateTime>? now = null, Action<string>? note = null,
                         IUiDispatcher? ui = null)
    {
        _runDesktop = runDesktop;
        _clients = clients;
        _readClient = readClient;
        _crashDir = crashDir ?? YsCrashStore.DefaultDir;
        _version = version;
        _now = now ?? (() => DateTime.UtcNow);
        _note = note;
        _ui = ui ?? InlineUiDispatcher.Instance;
    }

    public HealthSnapshot Latest => _latest;

    /// <summary>
    /// Reads _running under the same lock RunAsync uses to check and assign it.
    /// </summary>
    public bool IsRunning { get { lock (_gate) return _running is not null && !_running.IsCompleted; } }

    /// <summary>Raised after every run that produced a result, on a background thread.</summary>
    public event Action? Changed;

    /// <summary>
    /// Publish a finished run from outside the cadence (the Desktop's own launch run) and
    /// raise <see cref="Changed"/> like a cadence run.
    /// </summary>
    public void Publish(HealthSnapshot snapshot)
    {
        // Publish bypasses RecordFailures, so failures in this snapshot are never persisted. A
        // cadence run still in flight can finish later and replace it.
        _latest = snapshot;
        try { Changed?.Invoke(); } catch { /* an observer must not break the service */ }
    }

    public void Start()
    {
        // The startup run happens even with no client running. Only Tick skips idle periods.
        RunAsync("startup");
        // ??= keeps a second Start from creating a second timer. The callback posts Tick through
        // the dispatcher, so _clients is queried there rather than on the timer thread.
        _timer ??= new Timer(_ => _ui.Post(Tick), null, Interval, Interval);
    }

    /// <summary>Cadence entry: runs only while at least one client is running.</summary>
    public void Tick()
    {
        // A throwing client enumerator skips this tick only. The timer keeps firing.
        try { if (_clients().Count > 0) RunAsync("on-demand"); }
        catch { /* the next interval tries again */ }
    }

    /// <summary>Runs the checks once a launch has finished.</summary>
    public Task OnLaunchFinishedAsync() => RunAsync("on-demand");

    /// <summary>
    /// Runs for the Desktop AND each running client, whose reports the products themselves
    /// produce (<see cref="VALNOTRA.Control.Health"/>): Desktop only reads.
    ///
    /// <para>Desktop runs first on purpose, then each client is asked for its own report.</para>
    /// </summary>
    public Task RunAsync(string trigger = "on-demand")
    {
        IReadOnlyList<(int Pid, string Name)> clients;
        // The client list is taken before the lock on the calling thread. If it fails, the run
        // covers the Desktop alone.
        try { clients = _clients(); } catch { clients = []; }
        lock (_gate)
        {
            // A call during an active run joins it. Its own trigger and client list are discarded
            // and the running task is returned.
            if (_running is not null && !_running.IsCompleted) return _running;
            // Execute catches everything, so the returned task never faults and awaiting it cannot
            // throw.
            return _running = Task.Run(() => Execute(trigger, clients));
        }
    }

    private void Execute(string trigger, IReadOnlyList<(int Pid, string Name)> clients)
    {
        try
        {
            HealthReport? desktop = null;
            // A failed Desktop run leaves desktop null. Clients are still read and the snapshot
            // still publishes.
            try { desktop = _runDesktop(trigger); }
            catch (Exception ex) { _note?.Invoke("health: desktop run failed: " + ex.Message); }

            var reports = new List<ClientHealth>();
            foreach (var (pid, name) in clients)
            {
                try
                {
                    var r = _readClient(pid);
                    // A client that returns no report is simply absent from the snapshot, not
                    // shown as failed.
                    if (r != null) reports.Add(new ClientHealth(pid, name, r));
                }
                catch (Exception ex) { _note?.Invoke($"health: client {pid} read failed: {ex.Message}"); }
            }

            // Latest is replaced before records are written, but Changed fires only after
            // RecordFailures returns.
            _latest = new HealthSnapshot(_now(), desktop, reports);
            RecordFailures(desktop, reports);
            try { Changed?.Invoke(); } catch { /* an observer must not break the cadence */ }
        }
        catch (Exception ex) { _note?.Invoke("health: run failed: " + ex.Message); }
    }

    /// <summary>Persisted shape of a failed check, shared with the disposition model.</summary>
    public static string FingerprintOf(HealthCheckResult c, HealthReport r) =>
        YsCrashFingerprint.Compute("health:" + c.Id, [], FirstNonEmpty(c.GameBuild, r.GameBuild) + "|" + FirstNonEmpty(c.AddInBuild, r.AddInBuild));

    /// <summary>
    /// For example, FirstNonEmpty("", "123") gives "123" and FirstNonEmpty(null, null) gives "".
    /// </summary>
    private static string FirstNonEmpty(string? a, string? b) => string.IsNullOrEmpty(a) ? (b ?? "") : a;

    /// <summary>
    /// Whether a healed result qualifies for persistence. True healing needs BOTH: the check
    /// is on the publishable list AND the healed value names a concrete old-to-new pair a
    /// later reader could act on (two different 0x-prefixed hex addresses).
    /// </summary>
    public static bool IsPublishableHeal(HealthCheckResult c) =>
        c.Result == HealthStatus.Healed
        && PublishableHealedChecks.Contains(c.Id)
        && c.Healed.Any(h => IsHex(h.OldValue) && IsHex(h.NewValue) && h.OldValue != h.NewValue);

    /// <summary>
    /// This accepts "0x" plus 1 to 8 hex digits of either case. "0x" alone and "0x123456789" fail.
    /// "0xAB" and "0xab" differ as strings, so they pass the inequality test in IsPublishableHeal.
    /// </summary>
    private static bool IsHex(string? s) =>
        s is not null && s.Length > 2 && s.Length <= 10
        && s.StartsWith("0x", StringComparison.Ordinal)
        && s.Skip(2).All(Uri.IsHexDigit);

    /// <summary>
    /// Healed persistence uses its own "health-healed:" fingerprint prefix so a
    /// heal and a failure of the same check+build stay separately visible and both are
    /// recorded once each.
    /// </summary>
    public static string HealedFingerprintOf(HealthCheckResult c, HealthReport r) =>
        YsCrashFingerprint.Compute("health-healed:" + c.Id, [],
            FirstNonEmpty(c.GameBuild, r.GameBuild) + "|" + FirstNonEmpty(c.AddInBuild, r.AddInBuild));

    /// <summary>
    /// Setup-state checks (whether the ordinary account list happens to be configured yet) are
    /// everyday Desktop states, not incidents: they stay on the health badge/dialog only, never
    /// the persisted crash-record stream. A genuine bundle/config fault is still recorded.
    /// </summary>
    public static bool IsSetupStateCheck(HealthCheckResult c) =>
        c.Id == "setup.accounts" || c.Id == "setup.team";

    private void RecordFailures(HealthReport? desktop, IReadOnlyList<ClientHealth> clients)
    {
        // Desktop's own failures, minus the everyday setup states.
        if (desktop is not null)
            foreach (var c in desktop.Checks.Where(c => c.Result == HealthStatus.Failed && !IsSetupStateCheck(c)))
                Record(c, desktop, Environment.ProcessId, "VALNOTRA.Desktop");

        // The setup-state filter applies only to the Desktop report. A client's failures are all
        // recorded, whatever their id.
        foreach (var c in clients)
        {
            // Each client's failures, attributed to that client's process.
            foreach (var fail in c.Report.Checks.Where(x => x.Result == HealthStatus.Failed))
                Record(fail, c.Report, c.Pid, "EverQuest2");

            // A repaired stale offset address is a production beacon (corrupted memory that
            // CAN be corrected is not silence), distinct from a configuration mistake.
            foreach (var healed in c.Report.Checks.Where(IsPublishableHeal))
                Record(healed, c.Report, c.Pid, "EverQuest2", healed: true);
        }
    }

    private void Record(HealthCheckResult c, HealthReport r, int pid, string process, bool healed = false)
    {
        // Operator trail: a failed check leaves a fingerprinted crash record, so the main
        // window's crash list and the issue-report export show it without a second status
        // vocabulary. Warn stays display-only (pending setup is not a fault). The record's
        // game build is the exact per-client build when one exists (the check carries it),
        // else the report-level build.
        try
        {
            // The fingerprint covers only the id and the two builds, never the detail text, so a
            // reworded detail for the same condition is not a new record.
            var fp = healed ? HealedFingerprintOf(c, r) : FingerprintOf(c, r);
            lock (_gate)
            {
                // The fingerprint is marked before the write. If writing throws, this condition is
                // not retried this session. _recorded lives in memory only, so a restart records
                // open conditions again.
                if (!_recorded.Add(fp)) return;
            }

            var record = new YsCrashRecord
            {
                Kind = healed ? "health-healed" : "health-failed",
                Source = "health:" + r.Side,
                Fatal = false,
                Version = _version,
                TimeUtc = _now().ToUniversalTime().ToString("o", System.Globalization.CultureInfo.InvariantCulture),
                Pid = pid,
                Process = process,
                ExceptionType = "health:" + c.Id,
                Message = c.Detail,
                Stack = "",
                Frames = [],
                Fingerprint = fp,
                GameBuild = FirstNonEmpty(c.GameBuild, r.GameBuild),
                Healed = c.Healed.Count == 0 ? null : c.Healed.Take(20)
                    .Select(h => new YsHealedValue { Field = h.Field, Old = h.OldValue, New = h.NewValue }).ToArray(),
            };
            // Write may return null, which the note shows as "<not written>".
            var path = YsCrashStore.Write(_crashDir(), record, 50); // one durable file per fresh condition
            _note?.Invoke("health: check " + c.Id + (healed ? " healed offset values" : " failed")
                + "; record " + (path ?? "<not written>") + " fingerprint=" + fp);
        }
        catch { /* history is a convenience; the health run and badge must survive it */ }
    }

    public void Dispose()
    {
        // Only the timer stops. A run already in flight still finishes and may raise Changed
        // afterwards.
        try { _timer?.Dispose(); } catch { /* already disposed */ }
        _timer = null;
    }
}
