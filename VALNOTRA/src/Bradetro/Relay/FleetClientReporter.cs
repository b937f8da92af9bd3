namespace VALNOTRA.Bradetro.Relay;

/// <summary>The client's view of the fleet primary: the last <c>P|name</c> the host pushed on
/// <see cref="FleetPrimaryChannel.Topic"/>.</summary>
public sealed class FleetPrimary : IDisposable
{
    private readonly IDisposable _sub;
    private volatile string _name = "";

    public FleetPrimary(RelayBus bus)
    {
        ArgumentNullException.ThrowIfNull(bus);
        _sub = bus.Subscribe(FleetPrimaryChannel.Topic, m =>
        {
            var p = m?.Payload;
            if (p != null && p.StartsWith("P|", StringComparison.Ordinal)) _name = p[2..];
        });
    }

    /// <summary>The primary character as the host last told it; "" when none.</summary>
    public string Name => _name;

    public void Dispose() => _sub.Dispose();
}

/// <summary>
/// Publishes this client's own state on <see cref="FleetPrimaryChannel.ReportTopic"/> every
/// <see cref="FleetPrimaryChannel.ReportInterval"/> (sooner after a connect, never closer than
/// <see cref="FleetPrimaryChannel.MinReportGap"/>), so the host's fleet roster shows it.
/// Driven by <see cref="Pump"/>; a report with no session name is not sent.
/// </summary>
public sealed class FleetClientReporter
{
    private readonly RelayBus _bus;
    private readonly FleetPrimary _primary;
    private readonly Func<string> _session, _character, _lastError;
    private readonly Func<DateTime?> _since;
    private readonly Func<FleetVitals> _vitals;
    private readonly Func<DateTime> _utcNow;
    private DateTime _last = DateTime.MinValue;
    private DateTime? _connectedUtc;
    private volatile bool _started, _due;

    public FleetClientReporter(RelayBus bus, FleetPrimary primary, Func<string> session, Func<string> character,
        Func<string> lastError, Func<DateTime?> connectedSince, Func<FleetVitals> vitals, Func<DateTime> utcNow = null)
    {
        _bus = bus ?? throw new ArgumentNullException(nameof(bus));
        _primary = primary;
        _session = session; _character = character; _lastError = lastError;
        _since = connectedSince; _vitals = vitals;
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
    }

    public void Start() { _started = true; _due = true; }

    /// <summary>The relay connected: the connect time is the report's "since", and a report is due.</summary>
    public void NoteConnected() { _connectedUtc = _utcNow(); _due = true; }

    /// <summary>Sends a report when one is due; true when it sent.</summary>
    public bool Pump()
    {
        if (!_started) return false;
        var now = _utcNow();
        var gap = now - _last;
        if (gap < FleetPrimaryChannel.MinReportGap || (!_due && gap < FleetPrimaryChannel.ReportInterval)) return false;
        var session = _session?.Invoke();
        if (string.IsNullOrWhiteSpace(session)) return false;
        var payload = FleetClientReport.Encode(session, _character?.Invoke() ?? "", _since != null ? _since() : _connectedUtc,
            _lastError?.Invoke() ?? "", _primary?.Name ?? "", _vitals?.Invoke());
        _bus.Publish(FleetPrimaryChannel.ReportTopic, payload);
        _last = now;
        _due = false;
        return true;
    }
}
