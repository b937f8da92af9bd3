using System.Threading;
using VALNOTRA.Bradetro.Relay;

namespace VALNOTRA.Desktop.Services;

// Lifecycle owner for the in-process squad-manifest relay host. Nothing starts until a profile turns
// the role on; the pipe name comes from the profile and is exported as YS_FLEET_RELAY_PIPE for
// launched games. Start failures never throw: Status.Error carries the reason. At most one host
// exists, and every change to it runs under _gate.
public sealed class SquadRelayManager : IDisposable
{
    private readonly object _gate = new();
    private readonly Func<string, ISquadRelayHost> _factory;
    private readonly Action<string> _setEnv;
    private ISquadRelayHost? _host;
    private string _pipe = "YSFleetRelay";
    private bool _enabled;
    private string? _error;
    // Written from relay threads by OnRelayNotice and read from other threads, so accessed volatile.
    private string? _lastNotice;

    /// <summary>Prefix of every relay line handed to the log.</summary>
    public const string LogPrefix = "[relay] ";
    // The last state line written by LogStateChange, so unchanged states are not logged again.
    private string? _lastStateLine;

    /// <summary>Whether this is a sample-data run; when it returns true, Apply forces the role off.</summary>
    public Func<bool> SampleDataRun { get; init; } = IsSampleDataRun;

    /// <summary>Fires after every Apply and Relink.</summary>
    public event Action? Changed;

    /// <summary>Every host notice, forwarded verbatim.</summary>
    public Action<string>? Breadcrumb { get; init; }

    /// <summary>The newest relay notice; null once the host has been torn down.</summary>
    public string LastRelayNotice => System.Threading.Volatile.Read(ref _lastNotice);

    /// <summary>
    /// Runs on relay threads. A breadcrumb failure is swallowed so it never reaches the host that
    /// raised the notice.
    /// </summary>
    private void OnRelayNotice(string msg)
    {
        System.Threading.Volatile.Write(ref _lastNotice, msg);
        try { Breadcrumb?.Invoke(msg); } catch { /* diagnostics only — never the relay's caller */ }
    }

    /// <summary>Minimum gap between lines written by <see cref="QueuedLogSink"/>; lines arriving
    /// inside it are counted and reported on the next written line.</summary>
    public static readonly TimeSpan NoticeLogMinInterval = TimeSpan.FromSeconds(5);

    /// <summary>A rate-limited log sink: lines are prefixed, throttled to one per interval, and
    /// written on a ThreadPool work item so the caller's thread never waits on the write.</summary>
    public static Action<string> QueuedLogSink(Action<string> write, TimeSpan? minInterval = null,
        Func<DateTime>? clock = null)
    {
        // This state is captured per returned delegate, so each sink built here throttles on its
        // own.
        var gap = minInterval ?? NoticeLogMinInterval;
        var now = clock ?? (() => DateTime.UtcNow);
        var gate = new object();
        System.DateTime? lastWritten = null;
        var suppressed = 0;
        return msg =>
        {
            int carried; string item;
            lock (gate)
            {
                var at = now();
                // The first line is always written. Lines inside the gap are dropped and only
                // counted: with a 5 s gap, lines at 0, 2, 4 and 6 s write at 0 s and then at 6 s
                // as "(+2 more)".
                if (lastWritten is { } prev && at - prev < gap) { suppressed++; return; }
                lastWritten = at;
                carried = suppressed; suppressed = 0;
            }
            // Formatting and queueing happen outside the lock, so the lock covers only the
            // throttle decision.
            item = carried > 0 ? $"{LogPrefix}{msg} (+{carried} more)" : LogPrefix + msg;
            // Work items may run concurrently, so written lines can reach the sink out of order. A
            // sink exception is swallowed on the pool thread.
            ThreadPool.UnsafeQueueUserWorkItem(static state =>
            {
                var (sink, line) = ((System.Action<string> Sink, string Line))state!;
                try { sink(line); } catch { }
            }, (write, item));
        };
    }

    public SquadRelayManager(Func<string, ISquadRelayHost>? factory = null, Action<string>? setEnv = null)
    {
        _factory = factory ?? (pipe => new SquadRelayHost(pipe, 24));
        _setEnv = setEnv ?? (v => Environment.SetEnvironmentVariable("YS_FLEET_RELAY_PIPE", v));
    }

    /// <summary>The primary character name, fed straight through to the host's SetPrimaryCharacter
    /// and retained for hosts created later.</summary>
    public void SetPrimaryCharacter(string? character)
    {
        lock (_gate)
        {
            // A blank name is stored as null. The value is kept even with no host, so StartLocked
            // can apply it to a host created later.
            _primary = string.IsNullOrWhiteSpace(character) ? null : character.Trim();
            try { _host?.SetPrimaryCharacter(_primary); }
            catch (Exception ex) { _error = ex.Message; }
        }
    }

    private string? _primary;

    /// <summary>Fires when the broadcast pause is set, whether requested here or reported by the
    /// host.</summary>
    public event Action<bool>? BroadcastPausedChanged;

    // The pause this manager retains so a host created or rebuilt later (Relink, a pipe rename)
    // is restored to it. Guarded by _gate like all other state.
    private bool _paused;

    public bool BroadcastPaused { get { lock (_gate) return _paused; } }

    /// <summary>Operator freeze switch for the data the leader transmits. Retained past the host's
    /// lifetime.</summary>
    public void SetBroadcastPaused(bool paused)
    {
        lock (_gate)
        {
            _paused = paused;
            try { _host?.SetBroadcastPaused(paused); }
            catch (Exception ex) { _error = ex.Message; }
        }
        // Raised after _gate is released, so a handler may call back into the manager.
        BroadcastPausedChanged?.Invoke(paused);
    }

    // The host reports pause changes from its own side; mirror them and never let a subscriber's
    // failure reach the host.
    private void OnHostPauseChanged(bool paused)
    {
        lock (_gate) { _paused = paused; }
        try { BroadcastPausedChanged?.Invoke(paused); } catch { }
    }

    /// <summary>Snapshot of the hosted channel's currently connected clients. Never starts a host:
    /// when the relay is not hosting this is empty.</summary>
    public IReadOnlyList<FleetClientState> ConnectedClients
    {
        get
        {
            lock (_gate)
            {
                // A host that throws while being read reports no clients instead of failing the
                // caller.
                try { return _host?.IsHosting == true ? _host.ConnectedClients : []; }
                catch { return []; }
            }
        }
    }

    /// <summary>Current state. Under _gate: _pipe may already hold a NEWER name while _host still
    /// hosts the previous one, and diagnostics must not publish that mix.</summary>
    public RelayStatus Status
    {
        get
        {
            lock (_gate)
            {
                // Counts are read only from a hosting host. Otherwise they are zero, so a stopped
                // host's last counts are never shown.
                var hosting = _host?.IsHosting == true;
                return new RelayStatus(_enabled, hosting, _pipe, hosting ? _host!.ClientCount : 0, _error,
                    hosting ? _host!.DroppedCount : 0, hosting ? _host!.SubscriberFaultCount : 0, LastRelayNotice);
            }
        }
    }

    /// <summary>True when the desktop runs against sample data; such a run must never host the real
    /// channel.</summary>
    public static bool IsSampleDataRun() =>
        DesktopDataPaths.FromEnvironment().IsSampleDataRun;

    /// <summary>Converge to the profile's role setting; idempotent. A failed enable leaves the role
    /// ON with Status.Error showing why, retrying on the next apply.</summary>
    /// <remarks>The state line and Changed are raised after _gate is released, so their handlers
    /// may take other locks without running inside this one.</remarks>
    public RelayStatus Apply(bool enabled, string? pipeName)
    {
        // Sample-data runs override the caller before any state changes.
        if (SampleDataRun()) enabled = false;
        var target = string.IsNullOrWhiteSpace(pipeName) ? "YSFleetRelay" : pipeName.Trim();
        lock (_gate)
        {
            // The comparison is ordinal, so a name that differs only in case still rebuilds the
            // host.
            var renamed = !string.Equals(target, _pipe, StringComparison.Ordinal);
            _enabled = enabled;
            _pipe = target;
            // Cleared on every apply. A start that still fails sets it again inside StartLocked.
            _error = null;
            // StartLocked creates a host only when none exists. Without this teardown, a renamed
            // pipe would keep the old host on the old name.
            if (!enabled || renamed) TearDownLocked();
            if (enabled) StartLocked();
        }
        LogStateChange();
        Changed?.Invoke();
        // Read after _gate is released, so this can already reflect a change made by another
        // thread.
        return Status;
    }

    /// <summary>Tear down and start a fresh host on the SAME pipe, so every client redials it. Does
    /// nothing while the role is off.</summary>
    public RelayStatus Relink()
    {
        lock (_gate)
        {
            // Status takes _gate again, which Monitor allows on the same thread.
            if (!_enabled) return Status;
            _error = null;
            TearDownLocked();
            StartLocked();
        }
        // Written directly rather than through LogStateChange, so every relink is logged even when
        // the state line is unchanged.
        try { StateLog?.Invoke("[relay] relink all: host rebuilt on '" + Status.PipeName + "'; clients redial"); } catch { }
        Changed?.Invoke();
        return Status;
    }

    /// <summary>The saved role setting (enabled, pipe name) that launches converge to; when null the
    /// manager's current setting is used.</summary>
    public Func<(bool Enabled, string? Pipe)>? DesiredState { get; init; }

    /// <summary>Receives one line per relay state change and per relink.</summary>
    public Action<string>? StateLog { get; init; }

    private void LogStateChange()
    {
        var s = Status;
        var line = s.Enabled
            ? s.Hosting
                ? $"{LogPrefix}hosting '{s.PipeName}'; YS_FLEET_RELAY_PIPE={s.PipeName} exported for launched games"
                : $"{LogPrefix}NOT hosting '{s.PipeName}' ({s.Error ?? "no error text"}); games will dial and retry in the background"
            : LogPrefix + "off; YS_FLEET_RELAY_PIPE cleared";
        // Exchange records and compares in one step, so two racing callers with the same line log
        // it once.
        if (string.Equals(line, Interlocked.Exchange(ref _lastStateLine, line), StringComparison.Ordinal)) return;
        try { StateLog?.Invoke(line); } catch { }
    }

    public RelayStatus EnsureForLaunch()
    {
        bool enabled;
        string pipe;
        // This snapshot is the fallback when there is no provider or the provider throws.
        lock (_gate) { (enabled, pipe) = (_enabled, _pipe); }
        // SAME source the profile editor's Apply reads — never the caller's full profile, so a launch
        // cannot overwrite the saved role setting.
        if (DesiredState is { } provider)
        {
            try
            {
                // A null pipe from the provider keeps the current name.
                var (e, p) = provider();
                (enabled, pipe) = (e, p ?? pipe);
            }
            catch { /* keep the current setting */ }
        }
        if (!enabled)
        {
            // A launch while the role is OFF withdraws an existing host and starts nothing.
            if (Status.Enabled) Apply(false, pipe);
            return Status;
        }
        return Apply(true, pipe);
    }

    /// <summary>Ensure the host is up and return the pipe name to export for a launch, or null if the
    /// host could not start.</summary>
    public string? PipeForLaunch()
    {
        var s = Status;
        // With a provider, the launch always converges to the saved setting, even while hosting,
        // so a saved disable or rename takes effect.
        if (!s.Hosting || DesiredState != null) s = EnsureForLaunch();
        if (!s.Hosting) return null;
        try { _setEnv(s.PipeName); } catch { /* export path failing does not invalidate the name */ }
        return s.PipeName;
    }

    /// <summary>Wait until at least <paramref name="count"/> clients are connected to the host, or the
    /// timeout elapses. No host → false.</summary>
    public bool WaitForClients(int count, TimeSpan timeout)
    {
        ISquadRelayHost? h;
        // Only the reference is taken under _gate. The wait runs outside it, so a long wait does
        // not block Apply or Status.
        lock (_gate) h = _host;
        return h is not null && h.WaitForClients(count, timeout);
    }

    private void StartLocked()
    {
        try
        {
            if (_host == null)
            {
                // The retained primary and pause are pushed to the new host before Start is
                // called.
                _host = _factory(_pipe);
                _host.Breadcrumb = OnRelayNotice;
                if (_primary is not null) _host.SetPrimaryCharacter(_primary);
                _host.PauseChanged = OnHostPauseChanged;
                // A host rebuilt after a pipe rename must keep the freeze.
                if (_paused) _host.SetBroadcastPaused(true);
            }
            // On failure the host instance is kept, so the next Apply or Relink calls Start again
            // on it.
            if (!_host.Start())
            {
                _error = _host.LastError ?? "host start failed";
                return;
            }
            // Export the name the host actually uses.
            _setEnv(_host.PipeName);
        }
        catch (Exception ex) { _error = ex.Message; }
    }

    // Called ONLY with _gate held (Apply, Relink, Dispose).
    private void TearDownLocked()
    {
        // Dispose errors are ignored and the reference is always cleared, so the next StartLocked
        // builds a fresh host.
        try { _host?.Dispose(); } catch { }
        _host = null;
        // Cleared so LastRelayNotice never shows a torn-down host's notice.
        System.Threading.Volatile.Write(ref _lastNotice, null);
        // With the default setter, null removes YS_FLEET_RELAY_PIPE from the process environment.
        try { _setEnv(null); } catch { }
    }

    public void Dispose()
    {
        lock (_gate) { _enabled = false; TearDownLocked(); }
    }
}
