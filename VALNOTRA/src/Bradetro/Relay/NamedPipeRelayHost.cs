using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Threading;

namespace VALNOTRA.Bradetro.Relay;

/// <summary>
/// Each client gets its own bounded outbox and sender thread, so one stalled client fills only its
/// own queue.
/// </summary>
public sealed class NamedPipeRelayHost : IRelayTransport, IDisposable
{
    internal const int QueueCapacity = 1024;
    private static readonly TimeSpan DrainBudget = TimeSpan.FromSeconds(1);
    private readonly List<ClientLink> _clients = new();
    private readonly object _gate = new();
    private readonly ManualResetEventSlim _clientConnected = new(false);
    private readonly ManualResetEventSlim _listening = new(false);
    /// <summary>
    /// Bounded so a slow Received handler sheds messages instead of growing memory; one dispatch
    /// thread delivers them in arrival order.
    /// </summary>
    private readonly BlockingCollection<RelayMessage> _inbox = new(new ConcurrentQueue<RelayMessage>(), QueueCapacity);
    private readonly string _pipeName;
    private readonly int _maxClients;
    private NamedPipeServerStream? _pending;
    private Thread? _acceptThread;
    private Thread? _dispatchThread;
    private long _droppedCount;
    private volatile bool _disposed;

    public NamedPipeRelayHost(string pipeName, int maxClients = 24)
    {
        if (string.IsNullOrWhiteSpace(pipeName)) throw new ArgumentException("pipe name required", nameof(pipeName));
        if (maxClients < 1) throw new ArgumentOutOfRangeException(nameof(maxClients));
        _pipeName = pipeName;
        _maxClients = maxClients;
    }

    /// <summary>Diagnostic sink for host-side failures (a fault in the accept loop that would otherwise kill the relay host silently, or a secured pipe instance that could not be created at all).
    /// Null disables it. Called from background threads, so the sink implementation must be thread-safe.</summary>
    public Action<string>? Breadcrumb { get; set; }

    public event Action<RelayMessage>? Received;
    public event Action? ClientConnected;
    public event Action? ClientDisconnected;

    /// <summary>Messages shed across the host since start because a bounded queue (a per-client outbox, or the shared inbox) was full.
    /// The host never blocks on a stuck client, so a shed message is lost. Zero in normal operation; a growing value is the signal that something stopped draining.</summary>
    public long DroppedCount => Interlocked.Read(ref _droppedCount);

    public int ClientCount { get { lock (_gate) return _clients.Count; } }

    /// <summary>
    /// Start listening in the background. Returns immediately; pipe instances are created lazily so there is always one waiting for the next client to attach.
    /// </summary>
    public void Start()
    {
        if (_disposed) throw new ObjectDisposedException(nameof(NamedPipeRelayHost));
        // A second Start does nothing, because the accept thread's existence marks a running host.
        if (_acceptThread is not null) return;

        // Dispatch starts before accept, so the inbox has a consumer before any client can add to
        // it.
        _dispatchThread = new Thread(DispatchLoop)
        {
            IsBackground = true,
            Name = "RelayPipeHostDispatch",
        };
        _dispatchThread.Start();

        _acceptThread = new Thread(AcceptLoop)
        {
            IsBackground = true,
            Name = "RelayPipeAccept",
        };
        _acceptThread.Start();
    }

    /// <summary>Block until the accept loop has a listening pipe instance.</summary>
    public bool WaitForListening(TimeSpan timeout) => _listening.Wait(timeout) && !_disposed;

    /// <summary>Block until at least <paramref name="count"/> clients are connected, or the timeout elapses.</summary>
    public bool WaitForClients(int count, TimeSpan timeout)
    {
        var until = DateTime.UtcNow + timeout;
        while (true)
        {
            // Reset comes before the count check, so a Set from a client that connects after the
            // check still wakes the wait.
            _clientConnected.Reset();
            if (ClientCount >= count) return true;
            if (_disposed) return false;
            var remaining = until - DateTime.UtcNow;
            if (remaining <= TimeSpan.Zero) return ClientCount >= count;
            _clientConnected.Wait(remaining);
        }
    }

    public void Send(RelayMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);
        if (_disposed) return;

        ClientLink[] snapshot;
        // Snapshot under the lock and enqueue outside it, so no client is fed while the gate is
        // held.
        lock (_gate) snapshot = _clients.ToArray();

        foreach (var client in snapshot)
        {
            if (!client.TryEnqueue(message)) OnDropped("client outbox");
        }
    }

    private void AcceptLoop()
    {
        while (!_disposed)
        {
            NamedPipeServerStream server;
            try
            {
                // Off Windows the pipe is a Unix socket: owner-only access instead of the Windows ACL.
                server = !OperatingSystem.IsWindows()
                    ? new NamedPipeServerStream(_pipeName, PipeDirection.InOut, _maxClients, PipeTransmissionMode.Byte,
                        PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly)
                    : NamedPipeServerStreamAcl.Create(
                    _pipeName,
                    PipeDirection.InOut,
                    _maxClients,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous,
                    inBufferSize: 0,
                    outBufferSize: 0,
                    pipeSecurity: RelayPipeSecurity.Build(),
                    inheritability: HandleInheritability.None);
            }
            catch (Exception) when (_disposed)
            {
                // If the host is disposed while an instance is being created, the loop ends
                // instead of logging a fault.
                break;
            }
            catch (IOException)
            {
                // All instances busy; wait a beat and retry.
                Thread.Sleep(200);
                continue;
            }
            catch (Exception ex)
            {
                // Anything else here is not transient: retrying the same call would fail the same way forever.
                // Stop the accept loop with a breadcrumb instead of spinning on a dead relay.
                try
                {
                    Breadcrumb?.Invoke($"[relay-host] accept loop stopped: could not create a secured pipe instance ({ex.GetType().Name}: {ex.Message})");
                }
                catch { }
                break;
            }

            // Dispose reads _pending under this lock. Either it disposes this instance or the
            // check here does, so no instance keeps listening after Dispose.
            lock (_gate)
            {
                if (_disposed)
                {
                    try
                    {
                        server.Dispose();
                        break;
                    }
                    catch { break; }
                }
                _pending = server;
            }

            // Set only after _pending is published, so WaitForListening cannot return before
            // Dispose can reach the instance.
            _listening.Set();

            try
            {
                server.WaitForConnection();
            }
            catch (Exception)
            {
                try
                {
                    server.Dispose();
                }
                catch { }
                // Any failed wait drops this instance, including the one Dispose causes by
                // disposing _pending. The loop condition then decides whether to build another.
                continue;
            }

            var connection = new PipeRelayConnection(server);
            var link = new ClientLink(connection);
            // Handlers are attached before Start, so neither the first message nor an immediate
            // close is missed.
            connection.MessageReceived += (_, m) => OnClientMessage(link, m);
            connection.Closed += _ => OnClientClosed(link);
            // The link is listed before connection.Start. A close raised by the reader must find
            // it in _clients, or a dead link would stay listed.
            lock (_gate)
            {
                if (_disposed)
                {
                    // The link's sender thread is already running, and completing its outbox lets
                    // it exit.
                    link.CompleteAdding();
                    connection.Dispose();
                    break;
                }
                // The instance now belongs to the connection, so Dispose must not dispose it as
                // pending.
                _pending = null;
                _clients.Add(link);
            }
            connection.Start();
            _clientConnected.Set();
            ClientConnected?.Invoke();
        }
    }

    private void OnClientMessage(ClientLink source, RelayMessage message)
    {
        if (_disposed) return;

        bool accepted;
        // A completed inbox means shutdown, so it counts as accepted and not as a drop.
        try { accepted = _inbox.TryAdd(message); }
        catch (Exception ex) when (ex is InvalidOperationException or ObjectDisposedException) { accepted = true; }
        if (!accepted) OnDropped("host inbox");

        ClientLink[] snapshot;
        lock (_gate) snapshot = _clients.ToArray();
        foreach (var client in snapshot)
        {
            // The source never gets its own message back.
            if (!ReferenceEquals(client, source) && !client.TryEnqueue(message)) OnDropped("client outbox");
        }
    }

    private void DispatchLoop()
    {
        try
        {
            foreach (var message in _inbox.GetConsumingEnumerable())
            {
                // A throwing handler is swallowed so the dispatch thread keeps draining the inbox.
                try { Received?.Invoke(message); } catch { }
            }
        }
        catch (ObjectDisposedException) { }
        catch (InvalidOperationException) { }
    }

    private void OnClientClosed(ClientLink link)
    {
        bool removed;
        // Only the call that actually removes the link raises ClientDisconnected. A link is
        // reported at most once, and links cleared by Dispose are not reported.
        lock (_gate) removed = _clients.Remove(link);
        link.CompleteAdding();
        if (removed) ClientDisconnected?.Invoke();
    }

    private void OnDropped(string where)
    {
        var n = Interlocked.Increment(ref _droppedCount);
        // Breadcrumb on the first drop and then on every 256th (256, 512, ...), so sustained
        // overflow does not flood the sink.
        if (n == 1 || (n & 0xFF) == 0)
        {
            try { Breadcrumb?.Invoke($"[relay-host] {where} full (cap {QueueCapacity}); dropped message (total dropped={n})"); }
            catch { }
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Set first so Send, the accept loop and message handlers stop taking new work.
        _disposed = true;

        NamedPipeServerStream? pending;
        ClientLink[] clients;
        lock (_gate)
        {
            pending = _pending;
            _pending = null;
            clients = _clients.ToArray();
            _clients.Clear();
        }

        try
        {
            // Disposing the waiting instance unblocks WaitForConnection on the accept thread.
            pending?.Dispose();
        }
        catch { }

        // A completed outbox lets each sender write what is still queued and then leave its loop.
        foreach (var client in clients) client.CompleteAdding();
        try { _inbox.CompleteAdding(); } catch { }

        // Dispose may run on one of these threads from a handler, and joining the current thread
        // is skipped.
        var current = Thread.CurrentThread;
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // All first sender joins share one DrainBudget. If the first of three clients takes 0.8 s,
        // the other two get 0.2 s between them.
        TimeSpan Left() { var left = DrainBudget - sw.Elapsed; return left > TimeSpan.Zero ? left : TimeSpan.Zero; }
        foreach (var client in clients) client.JoinSender(Left(), current);
        // Disposing connections breaks any write still blocked on a client that stopped reading,
        // so the second join needs only a short wait.
        foreach (var client in clients) client.Connection.Dispose();
        foreach (var client in clients) client.JoinSender(TimeSpan.FromMilliseconds(250), current);
        if (_dispatchThread is not null && !ReferenceEquals(_dispatchThread, current)) _dispatchThread.Join(Left() + TimeSpan.FromMilliseconds(250));

        // Release waiters in WaitForClients and WaitForListening; both re-check _disposed.
        _clientConnected.Set();
        _listening.Set();
        if (_acceptThread is not null && !ReferenceEquals(_acceptThread, current)) _acceptThread.Join(TimeSpan.FromSeconds(2));
        _clientConnected.Dispose();
    }

    private sealed class ClientLink
    {
        private readonly BlockingCollection<RelayMessage> _outbox = new(new ConcurrentQueue<RelayMessage>(), QueueCapacity);
        private readonly Thread _sender;

        public ClientLink(PipeRelayConnection connection)
        {
            Connection = connection;
            _sender = new Thread(SenderLoop) { IsBackground = true, Name = "RelayPipeHostSend" };
            _sender.Start();
        }

        public PipeRelayConnection Connection { get; }

        /// <summary>
        /// A completed or disposed outbox reports success, so messages to a closing client are not
        /// counted as drops.
        /// </summary>
        public bool TryEnqueue(RelayMessage message)
        {
            try { return _outbox.TryAdd(message); }
            catch (Exception ex) when (ex is InvalidOperationException or ObjectDisposedException) { return true; }
        }

        public void CompleteAdding()
        {
            try { _outbox.CompleteAdding(); } catch (ObjectDisposedException) { }
        }

        /// <summary>Wait up to <paramref name="timeout"/> for this client's sender to drain its outbox, unless the caller is the sender itself.</summary>
        public void JoinSender(TimeSpan timeout, Thread current)
        {
            if (ReferenceEquals(_sender, current)) return;
            _sender.Join(timeout);
        }

        private void SenderLoop()
        {
            try
            {
                foreach (var message in _outbox.GetConsumingEnumerable())
                {
                    // A failed write closes the connection inside Send. The loop keeps consuming
                    // so CompleteAdding can still end it.
                    try { Connection.Send(message); } catch { }
                }
            }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
            finally
            {
                // After this, TryEnqueue and CompleteAdding hit ObjectDisposedException, and both
                // absorb it.
                try { _outbox.Dispose(); } catch { }
            }
        }
    }
}
