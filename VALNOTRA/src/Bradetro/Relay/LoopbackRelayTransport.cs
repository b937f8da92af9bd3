namespace VALNOTRA.Bradetro.Relay;

/// <summary>
/// In-process echo pipe: messages sent on one end surface on the peer.
/// </summary>
public sealed class LoopbackRelayTransport : IRelayTransport
{
    /// <summary>
    /// Private so instances exist only as linked pairs from CreatePair.
    /// </summary>
    private LoopbackRelayTransport() { }

    public LoopbackRelayTransport? Peer { get; private set; }

    public event Action<RelayMessage>? Received;

    public void Send(RelayMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);
        // Delivery is synchronous on the sender's thread, and a handler's exception reaches the
        // caller of Send.
        Peer?.Received?.Invoke(message);
    }

    public static (LoopbackRelayTransport A, LoopbackRelayTransport B) CreatePair()
    {
        var a = new LoopbackRelayTransport();
        var b = new LoopbackRelayTransport();
        a.Peer = b;
        b.Peer = a;
        return (a, b);
    }
}
