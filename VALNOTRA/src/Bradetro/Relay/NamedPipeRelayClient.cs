using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Threading;

namespace VALNOTRA.Bradetro.Relay;

/// <summary>
/// Send only queues. A dedicated sender thread writes to whichever connection is current, across
/// reconnects.
/// </summary>
public sealed class NamedPipeRelayClient : IRelayTransport, IDisposable
{
    internal const int OutboxCapacity = 1024;
    private readonly ManualResetEventSlim _connectedEvent = new(false);
    private readonly BlockingCollection<RelayMessage> _outbox = new(new ConcurrentQueue<RelayMessage>(), OutboxCapacity);
    private readonly ManualResetEventSlim _stopEvent = new(false);
    private readonly object _gate = new();
    private readonly string _pipeName;
    private readonly string _serverName;
    private readonly Thread _senderThread;
    private PipeRelayConnection? _connection;
    private Thread? _connectThread;
    private long _droppedCount;
    private long _subscriberFaultCount;
    private volatile string? _lastSubscriberFault;
    /// <summary>TEST SEAM. When set, the sender thread hands each message to this sink instead of to the pipe, so the bounded-outbox behavior can be exercised without a live pipe. Null in production.</summary>
    internal volatile Action<RelayMessage>? OutboundSinkOverride;
    private volatile RelayLinkState _state = RelayLinkState.Off;
    private volatile string? _lastError;
    private volatile bool _disposed;

    /// <summary>
    /// If true (default), keeps trying to reconnect after disconnect.
    /// </summary>
    public bool AutoReconnect { get; set; } = true;

    public TimeSpan ReconnectDelay { get; set; } = TimeSpan.FromMilliseconds(200);

    /// <summary>
    /// Ceiling for the attempt-to-attempt delay when <see cref="ReconnectDelay"/> is the fast first step. Zero means <see cref="ReconnectDelay"/> is itself the cap: a steady fixed-interval retry.
    /// <para>
    /// Otherwise the delay doubles after each failed attempt up to this cap, and a successful attempt resets it to <see cref="ReconnectDelay"/>.
    /// </para>
    /// </summary>
    public TimeSpan MaxReconnectDelay { get; set; } = TimeSpan.Zero;

    /// <summary>Bound on how long a single connect attempt may wait for a server pipe instance before it reports a miss and the loop retries.
    /// It also bounds how long the reconnect loop can sit inside a connect call, and so how long <see cref="Dispose"/> may wait for that loop.</summary>
    public TimeSpan ConnectAttemptTimeout { get; set; } = TimeSpan.FromMilliseconds(500);

    public NamedPipeRelayClient(string pipeName, string serverName = ".")
    {
        if (string.IsNullOrWhiteSpace(pipeName)) throw new ArgumentException("pipe name required", nameof(pipeName));
        _pipeName = pipeName;
        _serverName = string.IsNullOrEmpty(serverName) ? "." : serverName;
        // The sender lives as long as the object, and Dispose ends it by completing the outbox.
        _senderThread = new Thread(SenderLoop) { IsBackground = true, Name = "RelayPipeClientSend" };
        _senderThread.Start();
    }

    /// <summary>Diagnostic sink for client-side faults. Raised from background threads, so the sink implementation must be thread-safe.</summary>
    public Action<string>? Breadcrumb { get; set; }

    /// <summary>Messages shed since start because the outbound queue was full. The sender drains to the pipe; while it is blocked writing to a host that stopped reading, Send sheds and this grows. Zero in normal operation.</summary>
    public long DroppedCount => Interlocked.Read(ref _droppedCount);

    /// <summary>Number of subscriber delegates that threw during dispatch. One bad handler must not starve the rest, so faults are counted and breadcrumbed rather than allowed to kill the link.</summary>
    public long SubscriberFaultCount => Interlocked.Read(ref _subscriberFaultCount);

    /// <summary>The most recent subscriber fault, as &lt;event&gt;: &lt;type&gt;: &lt;message&gt;, for the status report so a silently-broken subscriber is diagnosable without scraping breadcrumbs.</summary>
    public string? LastSubscriberFault => _lastSubscriberFault;

    public event Action<RelayMessage>? Received;
    public event Action? Connected;
    public event Action? Disconnected;

    /// <summary>Optional diagnostic sink for link-state transitions ("dialing", "connected", "no host ... retry"). Raised from background threads, so the sink implementation must be thread-safe.</summary>
    public Action<string>? StateLog { get; set; }

    public RelayLinkState State => _state;

    public string? LastError => _lastError;

    public string PipeName => _pipeName;

    private void LogState(string msg)
    {
        try { StateLog?.Invoke(msg); }
        catch { }
    }

    public bool IsConnected
    {
        get
        {
            lock (_gate) return _connection is not null && _connection.IsOpen;
        }
    }

    /// <summary>
    /// One connect attempt on the calling thread, bounded by <paramref name="timeout"/>.
    /// On success the background reconnect thread is started so the link comes back after a disconnect; a false return leaves no retry running.
    /// </summary>
    public bool Connect(TimeSpan timeout)
    {
        if (_disposed) throw new ObjectDisposedException(nameof(NamedPipeRelayClient));

        bool ok = TryConnectOnce(timeout);
        if (ok) StartReconnectThread();
        return ok;
    }

    /// <summary>
    /// Non-blocking start: kick the background reconnect thread (first attempt + retries) and return immediately.
    /// Subscribe to Connected to know when the link actually comes up.
    /// </summary>
    public void StartConnecting()
    {
        if (_disposed) throw new ObjectDisposedException(nameof(NamedPipeRelayClient));
        StartReconnectThread();
    }

    /// <summary>
    /// Wait for a connection to land. Returns true if Connected fired within timeout.
    /// </summary>
    public bool WaitForConnected(TimeSpan timeout) => _connectedEvent.Wait(timeout);

    public void Send(RelayMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);
        if (_disposed) return;

        bool accepted;
        try { accepted = _outbox.TryAdd(message); }
        catch (InvalidOperationException) { accepted = false; }
        if (!accepted) OnDropped();
    }

    private void OnDropped()
    {
        var n = Interlocked.Increment(ref _droppedCount);
        if (n == 1 || (n & 0xFF) == 0)
        {
            try { Breadcrumb?.Invoke($"[relay] outbound queue full (cap {OutboxCapacity}); dropped message (total dropped={n})"); }
            catch { }
        }
    }

    private void SenderLoop()
    {
        try
        {
            foreach (var message in _outbox.GetConsumingEnumerable())
            {
                try
                {
                    var sink = OutboundSinkOverride;
                    if (sink is not null)
                    {
                        sink(message);
                        continue;
                    }

                    PipeRelayConnection? conn;
                    // Read under the gate because the reconnect thread swaps _connection. It is
                    // re-read for every message, so a new link is used as soon as it is set.
                    lock (_gate) conn = _connection;
                    conn?.Send(message);
                }
                catch { }
            }
        }
        catch (ObjectDisposedException) { }
        catch (InvalidOperationException) { }
    }

    private void StartReconnectThread()
    {
        lock (_gate)
        {
            // There is at most one reconnect thread per client, and later Connect or
            // StartConnecting calls reuse it.
            if (_connectThread is not null) return;
            _connectThread = new Thread(ReconnectLoop) { IsBackground = true, Name = "RelayPipeClientReconnect" };
            _connectThread.Start();
        }
    }

    private void ReconnectLoop()
    {
        if (!IsConnected)
        {
            _state = RelayLinkState.Dialing;
            LogState($"[relay] dialing pipe '{_pipeName}' (background, retrying until a host answers)");
        }

        var delay = ReconnectDelay;
        // MinValue as the last-announced sentinel: it never equals a real delay, so the first failed attempt is always announced exactly once.
        var lastAnnouncedDelay = TimeSpan.MinValue;
        while (!_disposed)
        {
            if (IsConnected)
            {
                // While connected, check the link every 20 ms and return to the loop after at most
                // 100 ms. _stopEvent lets Dispose cut the wait short.
                for (var n = TimeSpan.Zero; !_disposed && IsConnected && n < TimeSpan.FromMilliseconds(100); n += TimeSpan.FromMilliseconds(20))
                    _stopEvent.Wait(TimeSpan.FromMilliseconds(20));
                continue;
            }

            // With AutoReconnect off, the loop gives up only after a first connection has landed,
            // since _connectedEvent is never reset. Before that it keeps dialing.
            if (!AutoReconnect && _connectedEvent.IsSet) return; // disconnected and not retrying

            var ok = TryConnectOnce(ConnectAttemptTimeout);
            if (ok)
            {
                // A good attempt announces itself through the Connected event and the "connected" line, and resets the schedule.
                delay = ReconnectDelay;
                lastAnnouncedDelay = TimeSpan.MinValue;
                continue;
            }

            if (_disposed) break;

            // Announce a failure only when the delay before the next attempt changes, so a steady retry does not flood the log.
            if (delay != lastAnnouncedDelay)
            {
                lastAnnouncedDelay = delay;
                var detail = _lastError is null ? "not available" : _lastError;
                LogState($"[relay] no host on pipe '{_pipeName}' ({detail}); retry in {delay.TotalSeconds.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)} s");
            }

            // Waiting on _stopEvent rather than sleeping lets Dispose end the backoff at once.
            _stopEvent.Wait(delay);

            // This covers the default MaxReconnectDelay of zero and any ceiling at or below the
            // fast step, so the delay stays fixed.
            if (MaxReconnectDelay <= ReconnectDelay) continue;

            // A ceiling below the fast step is treated as the fast step itself.
            var next = TimeSpan.FromTicks(Math.Min(delay.Ticks * 2, MaxReconnectDelay.Ticks));
            delay = next < ReconnectDelay ? ReconnectDelay : next;
        }
    }

    private bool TryConnectOnce(TimeSpan timeout)
    {
        NamedPipeClientStream? stream = null;
        try
        {
            stream = new NamedPipeClientStream(_serverName, _pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            // A bounded timeout rather than a non-blocking attempt lets a listener that is re-arming its next instance still be reached.
            int ms = timeout <= TimeSpan.Zero ? 0 : (int)Math.Min(int.MaxValue, timeout.TotalMilliseconds);
            stream.Connect(ms);
        }
        catch (Exception ex) when (ex is TimeoutException || ex is IOException || ex is UnauthorizedAccessException)
        {
            // Only these three failures count as a miss, and _lastError keeps the reason for the
            // next "no host" line.
            _lastError = ex is TimeoutException ? "pipe not found or busy (timeout)" : $"{ex.GetType().Name}: {ex.Message}";
            try { stream?.Dispose(); } catch { }
            return false;
        }
        catch (Exception) when (_disposed)
        {
            try { stream?.Dispose(); } catch { }
            return false;
        }

        var connection = new PipeRelayConnection(stream);
        // Handlers are attached before Start, so no message or close is missed.
        connection.MessageReceived += (_, message) => RaiseReceivedIsolated(message);
        connection.Closed += OnConnectionClosed;

        lock (_gate)
        {
            // Dispose may have run during the connect, so the fresh connection is closed instead
            // of published.
            if (_disposed)
            {
                connection.Dispose();
                return false;
            }
            _connection = connection;
        }

        connection.Start();
        // State is set before Connected fires, so handlers observe Connected.
        _state = RelayLinkState.Connected;
        LogState($"[relay] connected to pipe '{_pipeName}'");
        _connectedEvent.Set();
        RaiseIsolated(Connected, nameof(Connected));
        return true;
    }

    private void OnConnectionClosed(PipeRelayConnection conn)
    {
        bool wasActive;
        lock (_gate)
        {
            // Only the published connection's close raises Disconnected. Dispose detaches the
            // connection before closing it, so disposing raises none.
            wasActive = ReferenceEquals(_connection, conn);
            if (wasActive) _connection = null;
        }
        if (wasActive)
        {
            if (!_disposed)
            {
                // Dialing only when the reconnect loop will redial; with AutoReconnect off the
                // state is Off.
                _state = AutoReconnect ? RelayLinkState.Dialing : RelayLinkState.Off;
                LogState(AutoReconnect ? $"[relay] lost link to pipe '{_pipeName}'; redialing in the background" : $"[relay] lost link to pipe '{_pipeName}' (reconnect disabled)");
            }
            RaiseIsolated(Disconnected, nameof(Disconnected));
        }
    }

    // Per-delegate isolation: each handler runs under its own catch so one throwing subscriber cannot starve the rest, and the last fault is recorded for status.
    private void RaiseReceivedIsolated(RelayMessage message)
    {
        var handlers = Received;
        if (handlers is null) return;
        foreach (Delegate d in handlers.GetInvocationList())
        {
            try { ((Action<RelayMessage>)d).Invoke(message); }
            catch (Exception ex) { OnSubscriberFault($"Received({message.Topic})", ex); }
        }
    }

    private void RaiseIsolated(Action? multicast, string eventName)
    {
        if (multicast is null) return;
        foreach (Delegate d in multicast.GetInvocationList())
        {
            try { ((Action)d).Invoke(); }
            catch (Exception ex) { OnSubscriberFault(eventName, ex); }
        }
    }

    private void OnSubscriberFault(string where, Exception ex)
    {
        var summary = $"{where}: {ex.GetType().Name}: {ex.Message}";
        _lastSubscriberFault = summary;
        var n = Interlocked.Increment(ref _subscriberFaultCount);
        // Same throttle as drops: breadcrumb on the first fault and then on every 256th.
        if (n == 1 || (n & 0xFF) == 0)
        {
            try { Breadcrumb?.Invoke($"[relay] subscriber threw (swallowed, total faults={n}): {summary}"); }
            catch { }
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Off is set first, so status reports stop claiming a link while shutdown runs.
        _state = RelayLinkState.Off;

        // Wakes the reconnect loop from its backoff or connected poll.
        try { _stopEvent.Set(); }
        catch { }
        try { _outbox.CompleteAdding(); }
        catch { }

        // This first join runs while the connection is still open, so queued messages get up to a
        // second to be written.
        _senderThread?.Join(TimeSpan.FromSeconds(1));

        PipeRelayConnection? conn;
        lock (_gate)
        {
            conn = _connection;
            _connection = null;
        }
        // Disposing the connection unblocks a sender stuck writing to a host that stopped reading.
        conn?.Dispose();

        _senderThread?.Join(TimeSpan.FromSeconds(2));
        // The reconnect thread may be inside a connect call, and ConnectAttemptTimeout bounds how
        // long that lasts.
        _connectThread?.Join(TimeSpan.FromSeconds(2));

        _connectedEvent.Dispose();
        try { _outbox.Dispose(); } catch { }
    }
}
