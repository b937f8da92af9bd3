/*
 * An immutable topic and payload pair; neither value is checked here, so either may be null.
 */
namespace VALNOTRA.Bradetro.Relay;

public sealed class RelayMessage
{
    public string Topic { get; }
    public string Payload { get; }

    public RelayMessage(string topic, string payload)
    {
        Topic = topic;
        Payload = payload;
    }
}
