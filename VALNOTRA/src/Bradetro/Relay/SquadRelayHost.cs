namespace VALNOTRA.Bradetro.Relay;

/// <summary>The desktop's squad relay host: what SquadRelayManager drives.</summary>
public interface ISquadRelayHost : IDisposable
{
    Action<string>? Breadcrumb { get; set; }
    /// <summary>The fleet pause changed (a client toggled it, or <see cref="SetBroadcastPaused"/> changed it).</summary>
    Action<bool>? PauseChanged { get; set; }
    string PipeName { get; }
    string? LastError { get; }
    bool IsHosting { get; }
    int ClientCount { get; }
    long DroppedCount { get; }
    long SubscriberFaultCount { get; }
    IReadOnlyList<FleetClientState> ConnectedClients { get; }
    /// <summary>Start hosting; false with <see cref="LastError"/> when the pipe does not listen. May be called again after a failure.</summary>
    bool Start();
    bool WaitForClients(int count, TimeSpan timeout);
    void SetPrimaryCharacter(string? character);
    void SetBroadcastPaused(bool paused);
}

/// <summary>
/// A host bus served over the relay pipe (<see cref="RelayService.CreateHost"/>), with the fleet directory on
/// that bus: the roster of reporting clients, the primary and the broadcast pause.
/// </summary>
public sealed class SquadRelayHost : ISquadRelayHost
{
    private static readonly TimeSpan ListenTimeout = TimeSpan.FromSeconds(3);
    private readonly RelayBus _bus = new();
    private readonly FleetHostDirectory _directory;
    private readonly int _maxClients;
    private readonly object _gate = new();
    private RelayService? _service;
    private bool _hosting, _disposed;

    public SquadRelayHost(string pipeName, int maxClients = 24)
    {
        if (string.IsNullOrWhiteSpace(pipeName)) throw new ArgumentException("pipe name required", nameof(pipeName));
        PipeName = pipeName;
        _maxClients = maxClients;
        _bus.Breadcrumb = Say;
        _directory = new FleetHostDirectory(_bus);
        _directory.PausedChanged += p => PauseChanged?.Invoke(p);
    }

    public Action<string>? Breadcrumb { get; set; }
    public Action<bool>? PauseChanged { get; set; }
    public string PipeName { get; }
    public string? LastError { get; private set; }
    public bool IsHosting { get { lock (_gate) return _hosting && !_disposed; } }
    private NamedPipeRelayHost? Host { get { lock (_gate) return _service?.Transport as NamedPipeRelayHost; } }
    public int ClientCount => Host?.ClientCount ?? 0;
    public long DroppedCount => Host?.DroppedCount ?? 0;
    public long SubscriberFaultCount => _bus.SubscriberFaultCount;
    public IReadOnlyList<FleetClientState> ConnectedClients => _directory.ConnectedClients();

    public bool Start()
    {
        lock (_gate)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(SquadRelayHost));
            if (_hosting) return true;
            // A host whose accept loop stopped cannot listen again: a retry builds a fresh one.
            _service?.Dispose();
            _service = RelayService.CreateHost(_bus, PipeName, _maxClients);
            var host = (NamedPipeRelayHost)_service.Transport;
            host.Breadcrumb = Say;
            _service.Start();
            _hosting = host.WaitForListening(ListenTimeout);
            LastError = _hosting ? null : "relay host is not listening on '" + PipeName + "'";
            return _hosting;
        }
    }

    public bool WaitForClients(int count, TimeSpan timeout)
    {
        RelayService? s;
        lock (_gate) s = _service;
        return s != null && s.WaitForClients(count, timeout);
    }

    public void SetPrimaryCharacter(string? character) => _directory.SetPrimary(character!);

    public void SetBroadcastPaused(bool paused) => _directory.SetPaused(paused);

    private void Say(string line)
    {
        try { Breadcrumb?.Invoke(line); } catch { }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            _hosting = false;
        }
        _directory.Dispose();
        _service?.Dispose();
    }
}
