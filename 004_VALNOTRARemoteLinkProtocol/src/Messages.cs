using System.Text.Json.Serialization;

namespace VALNOTRA.RemoteLink.Protocol;

/// <summary>
/// Sent as "host" and "remote"; Validate requires a defined value.
/// </summary>
public enum LinkRole { Host, Remote }

public static class ProtocolInfo
{
    /// <summary>
    /// A hello with any other version is rejected, so changing this cuts off peers still on the old
    /// value.
    /// </summary>
    public const int Version = 1;
    public const string HostPath = "/ws/host";
    public const string RemotePath = "/ws/remote";
}

/// <summary>Wire type tokens.</summary>
public static class MessageTypes
{
    public const string Hello = "hello";
    public const string LinkIssued = "linkIssued";
    public const string Paired = "paired";
    public const string ApprovalRequired = "approvalRequired";
    public const string Approved = "approved";
    public const string Denied = "denied";
    /// <summary>
    /// FramePeek compares the "t" field against this token to decide whether to look for a kind.
    /// </summary>
    public const string Command = "command";
    public const string CommandResult = "commandResult";
    public const string Roster = "roster";
    public const string Thumbnail = "thumbnail";
    public const string Ping = "ping";
    public const string Pong = "pong";
    public const string Bye = "bye";
    public const string Error = "error";
    public const string Reachable = "reachable";
    public const string Challenge = "challenge";
    public const string Proof = "proof";
    public const string TrustOffer = "trustOffer";
    public const string TrustAccept = "trustAccept";
    public const string PresenceChallenge = "presenceChallenge";
    public const string PresenceProof = "presenceProof";

    public const string BundleResult = "bundleResult";

    public const string BundleChunk = "bundleChunk";
}
