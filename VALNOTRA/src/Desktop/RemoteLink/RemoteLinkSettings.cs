using System.Text.Json;
using System.Text.Json.Serialization;

namespace VALNOTRA.Desktop.RemoteLink;

/// <summary>
/// Trust is the only settable member and is not among the constructor values, so it starts false.
/// </summary>
public sealed record RemoteAskInfo(string Name, string Ip, string Country, int CodeAgeSeconds)
{
    public bool Trust { get; set; }
}

// One remembered computer, in one direction: "controls" is a computer this PC controls,
// "controlled-by" is one that controls this PC.
public sealed class TrustedComputer
{
    public const string Controls = "controls", ControlledBy = "controlled-by";
    public string Name { get; set; } = "";
    public string Direction { get; set; } = ControlledBy;
    public string PublicKey { get; set; } = "";
    public string Fingerprint { get; set; } = "";
    public DateTime FirstConnectedUtc { get; set; }
    public DateTime LastConnectedUtc { get; set; }
}

public sealed class RemoteLinkSettings
{
    public const string DefaultRelayUrl = "wss://relay.remote-link.example";
    private string _relayUrl = DefaultRelayUrl;

    // The name this computer shows to others. An empty name or one equal to the hostname is
    // replaced by a generated one when the settings are loaded.
    public string ComputerName { get; set; } = System.Environment.MachineName;

    // true — a computer that was accepted before connects without asking.
    public bool AllowWithoutAsking { get; set; }

    public string RelayUrl
    {
        // A blank or whitespace-only stored value reads back as the default, and spaces are
        // trimmed on read. Because serialization uses this getter, a blank value is saved as the
        // default.
        get => string.IsNullOrWhiteSpace(_relayUrl) ? DefaultRelayUrl : _relayUrl.Trim();
        set { _relayUrl = value ?? ""; }
    }

    // Every computer this one is linked to, both directions.
    public List<TrustedComputer> Trusted { get; set; } = [];
}

// Whether a remote connection must be asked about: only when asking is not switched off and the
// peer is not trusted.
public static class RemoteApprovalRule
{
    /// <summary>
    /// The prompt appears only when both flags are false; either one alone skips it.
    /// </summary>
    public static bool NeedsPrompt(bool allowWithoutAsking, bool peerIsTrusted)
        => !allowWithoutAsking && !peerIsTrusted;
}
