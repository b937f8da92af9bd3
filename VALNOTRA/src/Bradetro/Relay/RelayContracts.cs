namespace VALNOTRA.Bradetro.Relay;

/// Sends and receives relay messages.
public interface IRelayTransport
{
    void Send(RelayMessage message);
    /// <summary>
    /// Send returns nothing, so replies arrive only through Received.
    /// </summary>
    event Action<RelayMessage> Received;
}

/// The relay link's connection state.
public enum RelayLinkState
{
    Off,
    Dialing,
    Connected,
}
