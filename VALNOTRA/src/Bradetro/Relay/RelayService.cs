/*
 * Pairs one bus with one transport. Start links the transport to the bus before it starts the host
 * or client, so the bus is already wired in when the transport begins. Dispose removes the link
 * before it disposes the transport.
 */
namespace VALNOTRA.Bradetro.Relay;

// Ties a bus to one transport: a named-pipe host that clients connect to, or a client.
public sealed class RelayService : IDisposable
{
    private readonly RelayBus _bus;
    private readonly IRelayTransport _transport;
    private IDisposable _link;
    private bool _started;
    private bool _disposed;

    public RelayService(RelayBus bus, IRelayTransport transport)
    {
        _bus = bus ?? throw new ArgumentNullException(nameof(bus));
        _transport = transport ?? throw new ArgumentNullException(nameof(transport));
    }

    public static RelayService CreateHost(RelayBus bus, string pipeName, int maxClients = 24)
        => new RelayService(bus, new NamedPipeRelayHost(pipeName, maxClients));

    public static RelayService CreateClient(RelayBus bus, string pipeName, string serverName = ".")
        => new RelayService(bus, new NamedPipeRelayClient(pipeName, serverName));

    public IRelayTransport Transport => _transport;
    public bool IsStarted => _started;
    public bool IsHost => _transport is NamedPipeRelayHost;

    public void Start()
    {
        if (_disposed) throw new ObjectDisposedException(nameof(RelayService));
        // A second Start does nothing, and Start after Dispose throws. Dispose before Start only
        // disposes the transport, since _link is still null.
        if (_started) return;
        _link = _bus.ConnectTransport(_transport);
        // A transport that is neither host nor client is linked to the bus but not started here.
        switch (_transport)
        {
            case NamedPipeRelayHost host:
                host.Start();
                break;
            case NamedPipeRelayClient client:
                client.StartConnecting();
                break;
        }
        _started = true;
    }

    /// <summary>
    /// Returns false instead of throwing when the transport is the other type, for example
    /// WaitForClients on a client service.
    /// </summary>
    public bool WaitForClients(int count, TimeSpan timeout)
        => (_transport as NamedPipeRelayHost)?.WaitForClients(count, timeout) ?? false;

    public bool WaitForConnected(TimeSpan timeout)
        => (_transport as NamedPipeRelayClient)?.WaitForConnected(timeout) ?? false;

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _link?.Dispose();
        (_transport as IDisposable)?.Dispose();
    }
}
