namespace VALNOTRA.Bradetro.Relay;

// Shared vocabulary for telling an operator what the relay control link is doing right now, kept in one place so every reporter uses the same strings.

/// <summary>The wire strings for link states. Distinct from the enum names so observers keep the spelling they were built against.</summary>
public static class RelayLinkWire
{
    public const string StatusField = "relay";
    public const string Off = "off";
    public const string Dialing = "dialing";
    public const string Connected = "connected";

    /// <summary>
    /// Any other value reports off.
    /// </summary>
    public static string ToWire(RelayLinkState state) => state switch
    {
        RelayLinkState.Connected => Connected,
        RelayLinkState.Dialing => Dialing,
        _ => Off,
    };

    /// <summary>The link state of whatever transport is in hand: no transport reports <see cref="Off"/>, and anything that is not a pipe client reports nothing rather than a claim.</summary>
    public static string Of(IRelayTransport? transport) => transport switch
    {
        null => Off,
        NamedPipeRelayClient client => ToWire(client.State),
        _ => string.Empty,
    };

    /// <summary>Parse tolerantly: the value may arrive from another process, and an unreadable one must surface as unknown, never as a claim.</summary>
    public static bool TryParse(string? wire, out RelayLinkState state)
    {
        (state, var known) = (wire ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            Connected => (RelayLinkState.Connected, true),
            Dialing => (RelayLinkState.Dialing, true),
            Off => (RelayLinkState.Off, true),
            _ => (RelayLinkState.Off, false),
        };
        // Input is trimmed and lower-cased first, so " Connected " parses. An unknown value
        // returns false with state Off, which callers must not read as a real Off.
        return known;
    }
}
