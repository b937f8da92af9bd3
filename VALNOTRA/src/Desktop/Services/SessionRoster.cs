using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using VALNOTRA.Control;
using VALNOTRA.Detection;
using VALNOTRA.Desktop.Models;
using VALNOTRA.Desktop.Localization;

namespace VALNOTRA.Desktop.Services;

/// <summary>
/// The Sessions roster: EQ2 processes <i>we hold a marker for</i>, each polled over its own
/// control channel. A client without a marker that we are not already tracking is never listed.
/// </summary>
public sealed class SessionRoster
{
    private readonly IGameProcessControl _procs;
    private readonly Func<int, ISessionControl> _controlFor;
    private readonly IUiDispatcher _ui;
    private readonly Func<string, string>? _accountForCharacter;
    private readonly int _statusTimeoutMs;
    private readonly bool _collectPerf;
    private readonly Func<string, string>? _text;

    /// <summary>
    /// Removing the pid means the acknowledgement flag is sent once per recorded delivery. A
    /// successful ALERTS reply adds it back.
    /// </summary>
    private bool AlertAckFor(int pid)
    {
        lock (_alertAck) return _alertAck.Remove(pid);
    }
    private readonly Dictionary<int, RosterEntry> _byPid = [];

    /// <summary>Pids whose control IPC is currently in flight. Guarded by the _byPid lock.</summary>
    private readonly HashSet<int> _inFlight = [];

    /// <summary>Pids whose queued alerts have already been delivered: their next ALERTS call
    /// sends an acknowledgement so the client clears them. Guarded by its own lock.</summary>
    private readonly HashSet<int> _alertAck = [];

    public SessionRoster(IGameProcessControl procs, Func<int, ISessionControl> controlFor, IUiDispatcher? ui = null, Func<string, string>? accountForCharacter = null, int statusTimeoutMs = 1000, bool collectPerf = false, Func<string, string>? text = null)
    {
        _text = text;
        _procs = procs;
        _controlFor = controlFor;
        _ui = ui ?? InlineUiDispatcher.Instance;
        _accountForCharacter = accountForCharacter;
        _statusTimeoutMs = statusTimeoutMs;
        _collectPerf = collectPerf;
    }

    /// <summary>Whether <see cref="RefreshAsync"/> also calls the client's PERF command every poll.</summary>
    public bool CollectsPerf => _collectPerf;

    public ObservableCollection<RosterEntry> Entries { get; } = [];
    public event Action? Refreshed;

    public RosterEntry? Find(int pid) => Entries.FirstOrDefault(e => e.Pid == pid);

    public async Task RefreshAsync()
    {
        IReadOnlyList<GameProcess> procs;
        // If the process list cannot be read, the whole refresh is skipped and the roster stays as
        // it was.
        try { procs = _procs.ListEverQuest2(); }
        catch { return; }

        List<GameProcess> live;
        lock (_byPid)
        {
            // An unmarked process we do not track maps to null and is filtered out below.
            live = procs.Select(p =>
            {
                if (MarkedClients.IsMarked(p)) return p;
                // A client we already track whose title lost its marker is kept under its last
                // known title and window; only a client whose process has gone counts as gone.
                return _byPid.TryGetValue(p.Pid, out var s) ? new GameProcess(p.Pid, s.WindowTitle, s.Hwnd) : null;
            }).Where(p => p != null).Select(p => p!).ToList();
        }
        var livePids = live.Select(p => p.Pid).ToHashSet();

        var add = new List<RosterEntry>();
        var remove = new List<RosterEntry>();

        lock (_byPid)
        {
            foreach (var p in live)
                if (!_byPid.ContainsKey(p.Pid))
                {
                    var e = new RosterEntry(p.Pid, _text);
                    _byPid[p.Pid] = e;
                    add.Add(e);
                }
            // The keys are copied first because removing from a dictionary while enumerating it
            // throws.
            foreach (var gone in _byPid.Keys.Where(k => !livePids.Contains(k)).ToList())
            {
                remove.Add(_byPid[gone]);
                _byPid.Remove(gone);
            }
        }

        // One control round trip per client, in parallel, each bounded by a timeout, so a
        // stuck connection for one client stalls only its own row.
        var entries = live.Select(p => (proc: p, entry: Get(p.Pid))).ToList();

        // Split before firing any poll so a pid whose previous call is still in flight is
        // not polled again.
        var polled = new List<(GameProcess proc, RosterEntry entry)>();
        var skipped = new List<(GameProcess proc, RosterEntry entry)>();
        // HashSet.Add returns false when the pid is already in flight, which routes that row to
        // skipped.
        lock (_byPid)
        {
            foreach (var x in entries)
                (_inFlight.Add(x.proc.Pid) ? polled : skipped).Add(x);
        }

        var results = await Task.WhenAll(polled.Select(x => PollAsync(x.proc, x.entry)))
            .ConfigureAwait(false);

        // Entries is changed only inside this posted action. Removals run before additions, and
        // every poll's writes are applied before Refreshed fires.
        _ui.Post(() =>
        {
            foreach (var e in remove) Entries.Remove(e);
            foreach (var e in add) Entries.Add(e);

            // A pid whose previous call is still in flight only gets its window handle and title
            // updated, with server and character re-parsed from the title marker when it names one.
            foreach (var x in skipped)
            {
                GameProcess proc = x.proc;
                RosterEntry entry = x.entry;
                // Skipped rows get no Status update this tick.
                entry.Hwnd = proc.Hwnd;
                entry.WindowTitle = proc.WindowTitle;
                var (server, character) = MarkedClients.ParseMarker(proc.WindowTitle);
                if (!string.IsNullOrEmpty(character))
                {
                    entry.Server = server;
                    entry.Character = character;
                }
            }

            // Apply every completed poll's writes, then announce the refresh.
            foreach (var apply in results) apply();
            Refreshed?.Invoke();
        });
    }

    /// <summary>
    /// Each started control call (status, PERF and ALERTS when taken) belongs to `pid` until it
    /// finishes. Once every one of them has, the pid is removed from <see cref="_inFlight"/> so
    /// the next refresh may poll it again. The continuation runs whether or not a call faulted,
    /// so this path can never strand a pid in _inFlight.
    /// </summary>
    private void ReleaseInFlightWhenDone(int pid, Task? statusCall, Task? perfCall, Task? alertCall = null)
    {
        var calls = new List<Task>(3);
        // Calls that have already completed are not waited on. If none are pending, the pid is
        // released at once.
        if (statusCall != null && !statusCall.IsCompleted) calls.Add(statusCall);
        if (perfCall != null && !perfCall.IsCompleted) calls.Add(perfCall);
        if (alertCall != null && !alertCall.IsCompleted) calls.Add(alertCall);

        if (calls.Count == 0)
        {
            lock (_byPid) _inFlight.Remove(pid);
            return;
        }

        // ContinueWith without options also runs after a fault or cancellation. A call that timed
        // out keeps its pid in flight until it really ends, so a hung pipe blocks only that pid's
        // later polls.
        _ = Task.WhenAll(calls).ContinueWith(_ =>
        {
            lock (_byPid) _inFlight.Remove(pid);
        }, TaskScheduler.Default);
    }

    private RosterEntry Get(int pid)
    {
        lock (_byPid) return _byPid[pid];
    }

    /// <summary>
    /// Queries one client's status (off-thread, its own pipe) and returns the matching
    /// roster writes for the UI thread to apply later - none of this ever blocks the GUI.
    /// </summary>
    private async Task<Action> PollAsync(GameProcess proc, RosterEntry entry)
    {
        var now = DateTime.UtcNow;
        var (server, character) = MarkedClients.ParseMarker(proc.WindowTitle);
        ControlResponse? resp = null;
        Task? statusCall = null, perfCall = null, alertCall = null;
        try
        {
            // An exception becomes a null reply, the same as no answer.
            var call = Task.Run(() =>
            {
                try { return _controlFor(proc.Pid).Status(); }
                catch { return null; }
            });
            statusCall = call;
            // The wait is the status timeout plus 500 ms (1000 gives 1500 ms). On timeout resp
            // stays null and the call keeps running in the background.
            if (await Task.WhenAny(call, Task.Delay(_statusTimeoutMs + 500)).ConfigureAwait(false) == call)
                resp = call.Result;
        }
        catch { /* a client that failed to answer is shown as not responding */ }

        try
        {
        var state = SessionStateClassifier.Classify(processRunning: true, resp);
        SessionPerf? perf = null;
        // PERF is asked only after an OK status reply.
        if (_collectPerf && resp != null && resp.Ok)
        {
            try
            {
                var perfCallTask = Task.Run(() =>
                {
                    try { return _controlFor(proc.Pid).Send(new ControlRequest("PERF")); }
                    catch { return null; }
                });
                perfCall = perfCallTask;
                var finished = await Task.WhenAny(perfCallTask, Task.Delay(_statusTimeoutMs + 500)).ConfigureAwait(false);
                perf = finished == perfCallTask
                    ? SessionPerf.Parse(perfCallTask.Result, DateTime.UtcNow)
                    : SessionPerf.Unavailable("PERF timed out", DateTime.UtcNow);
            }
            catch (Exception e) { perf = SessionPerf.Unavailable(e.Message, DateTime.UtcNow); }
        }

        // Diagnostics ride on the STATUS reply and are parsed here, off the UI thread.
        StatusDiagnostics? diag = resp is { Ok: true }
            ? StatusDiagnostics.Parse(resp.Fields) : null;

        // The ALERTS round trip is taken only when STATUS reports pending alerts and someone listens.
        if (resp is { Ok: true } && ClientAlertsReceived is not null
            && PendingAlerts(resp.Fields) > 0)
        {
            try
            {
                var ackCallTask = Task.Run(() =>
                {
                    // Sends "1" when the previous reply's alerts are to be acknowledged, otherwise
                    // "0".
                    try { return _controlFor(proc.Pid).Send(new ControlRequest("ALERTS", AlertAckFor(proc.Pid) ? "1" : "0")); }
                    catch { return null; }
                });
                alertCall = ackCallTask;
                if (await Task.WhenAny(ackCallTask, Task.Delay(_statusTimeoutMs + 500)).ConfigureAwait(false) == ackCallTask)
                {
                    var ar = ackCallTask.Result;
                    if (ar is { Ok: true })
                    {
                        var alerts = ClientAlertWire.Unpack(ar.Fields);
                        // Recorded on any OK reply, even one with no alerts, so the next ALERTS
                        // call acknowledges it.
                        lock (_alertAck) _alertAck.Add(proc.Pid);
                        // The alert sender is the marker's character, else status field 0, else
                        // empty.
                        var who = !string.IsNullOrEmpty(character) ? character : (resp.Field(0) ?? "");
                        if (alerts.Count > 0)
                        {
                            // A throwing subscriber does not abort the poll.
                            try { ClientAlertsReceived?.Invoke(proc.Pid, who, alerts); } catch { }
                        }
                    }
                }
            }
            catch { /* best-effort: a failed ALERTS call just delivers nothing this tick */ }
        }

        // This runs later on the UI thread and only applies values computed here off-thread.
        return () =>
        {
            entry.Hwnd = proc.Hwnd;
            entry.WindowTitle = proc.WindowTitle;
            if (!string.IsNullOrEmpty(character))
            {
                // The title marker is the identity the player chose; the client's own
                // self-reported name is used only when the marker names no character.
                entry.Server = server;
                entry.Character = character;
            }
            else if (resp is { Ok: true } && !string.IsNullOrEmpty(resp.Field(0)))
            {
                entry.Character = resp.Field(0)!;
            }

            // The account is looked up once. It stays fixed after the first non-empty result.
            if (string.IsNullOrEmpty(entry.Account) && !string.IsNullOrEmpty(entry.Character))
                entry.Account = _accountForCharacter?.Invoke(entry.Character) ?? "";

            if (state == SessionState.Disconnected)
                entry.Status.ApplyTransport(state, now);
            else
            {
                // Fields 0–7 are positional. Any missing or non-numeric number becomes 0.
                entry.Status.ApplyStatus(state, resp.Field(0) ?? "",
                    resp.Field(1) ?? "",
                    ParseOrZero(resp.Field(2)), ParseOrZero(resp.Field(3)), ParseOrZero(resp.Field(4)), ParseOrZero(resp.Field(5)), ParseOrZero(resp.Field(6)), ParseOrZero(resp.Field(7)), now);
                if (diag != null) entry.Status.ApplyDiagnostics(diag);
            }
            if (perf != null) entry.Status.ApplyPerf(perf);
            entry.RaiseStatusDerived();
        };
        }
        finally
        {
            // Runs even when the poll throws, so the pid is always handed to the release path.
            ReleaseInFlightWhenDone(proc.Pid, statusCall, perfCall, alertCall);
        }
    }
    /// <summary>
    /// Raised with a client's pid, its name and the queued alerts it delivered; delivery is
    /// attempted only when the client reports pending alerts on STATUS.
    /// </summary>
    public event Action<int, string, IReadOnlyList<VALNOTRA.Control.ClientAlert>>? ClientAlertsReceived;

    /// <summary>Parses STATUS's optional alerts=N count, defaulting to 0 when the field is absent
    /// or malformed. The count is only read after a schema= field has been seen.</summary>
    internal static int PendingAlerts(string[]? fields)
    {
        // ["ok","schema=2","alerts=3"] gives 3. An alerts field before schema is ignored and
        // scanning continues. The first alerts field after schema decides, so "alerts=-1" or
        // "alerts=x" gives 0.
        if (fields == null) return 0;
        const string prefix = "alerts=";
        bool headerOk = false;
        foreach (var f in fields)
        {
            if (f == null) continue;
            if (f.StartsWith("schema=", StringComparison.Ordinal)) { headerOk = true; continue; }
            if (headerOk && f.StartsWith(prefix, StringComparison.Ordinal))
                return int.TryParse(f.AsSpan(prefix.Length), out var n) && n > 0 ? n : 0;
        }
        return 0;
    }

    /// <summary>
    /// Uses the current culture. A null or empty value gives 0.
    /// </summary>
    internal static int ParseOrZero(string? s) => int.TryParse(s, out var v) ? v : 0;
}
