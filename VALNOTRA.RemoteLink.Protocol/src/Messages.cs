/*
 * Defines the wire frames. Every message derives from LinkMessage, and the JSON "t" property
 * selects the derived type through the MessageTypes token paired with it in the attributes.
 * WireCodec serializes these with camelCase names, leaves out null properties, rejects unknown
 * properties and reads enums only by name; its Validate then checks each type's fields. Hello
 * carries the version, the role and that role's pairing fields. The other types carry pairing,
 * trust and presence proofs, commands and results, rosters, thumbnails and bundle transfers.
 */
using System.Text.Json.Serialization;

namespace VALNOTRA.RemoteLink.Protocol;

/// <summary>
/// Sent as "host" and "remote"; Validate requires a defined value.
/// </summary>
public enum LinkRole { Host, Remote }

/// <summary>
/// Hello.ProtocolVersion defaults to Version, so a hello built in code passes the version check
/// unless the value is changed.
/// </summary>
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
    /// <summary>
    /// Each token is the discriminator for the type paired with it on LinkMessage. Renaming a
    /// constant changes what is sent and what incoming frames must carry.
    /// </summary>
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

/// <summary>
/// One frame. The "t" property carries the MessageTypes token; it may come after other properties.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "t")]
[JsonDerivedType(typeof(Hello), MessageTypes.Hello)]
[JsonDerivedType(typeof(LinkIssued), MessageTypes.LinkIssued)]
[JsonDerivedType(typeof(Paired), MessageTypes.Paired)]
[JsonDerivedType(typeof(ApprovalRequired), MessageTypes.ApprovalRequired)]
[JsonDerivedType(typeof(Approved), MessageTypes.Approved)]
[JsonDerivedType(typeof(Denied), MessageTypes.Denied)]
[JsonDerivedType(typeof(Command), MessageTypes.Command)]
[JsonDerivedType(typeof(CommandResult), MessageTypes.CommandResult)]
[JsonDerivedType(typeof(Roster), MessageTypes.Roster)]
[JsonDerivedType(typeof(Thumbnail), MessageTypes.Thumbnail)]
[JsonDerivedType(typeof(Ping), MessageTypes.Ping)]
[JsonDerivedType(typeof(Pong), MessageTypes.Pong)]
[JsonDerivedType(typeof(Bye), MessageTypes.Bye)]
[JsonDerivedType(typeof(ErrorMessage), MessageTypes.Error)]
[JsonDerivedType(typeof(Reachable), MessageTypes.Reachable)]
[JsonDerivedType(typeof(Challenge), MessageTypes.Challenge)]
[JsonDerivedType(typeof(Proof), MessageTypes.Proof)]
[JsonDerivedType(typeof(TrustOffer), MessageTypes.TrustOffer)]
[JsonDerivedType(typeof(TrustAccept), MessageTypes.TrustAccept)]
[JsonDerivedType(typeof(PresenceChallenge), MessageTypes.PresenceChallenge)]
[JsonDerivedType(typeof(PresenceProof), MessageTypes.PresenceProof)]
[JsonDerivedType(typeof(BundleResult), MessageTypes.BundleResult)]
[JsonDerivedType(typeof(BundleChunk), MessageTypes.BundleChunk)]
public abstract class LinkMessage { }

/// <summary>
/// Validate applies different rules by role. A host with both Peer and Code fails "peer", and a
/// host with neither fails "code". A remote sending a PublicKey without a Presence fails
/// "publicKey".
/// </summary>
public sealed class Hello : LinkMessage
{
    public int ProtocolVersion { get; set; } = ProtocolInfo.Version;
    public LinkRole Role { get; set; }
    public string DisplayName { get; set; } = "";
    /// <summary>Host only: fingerprint of a trusted remote to pair with (instead of a code).</summary>
    public string? Peer { get; set; }
    /// <summary>
    /// Host only, and at most 32 characters; a remote that sends one fails with "code".
    /// </summary>
    public string? Code { get; set; }
    /// <summary>Remote only: its own fingerprint, announced for presence.</summary>
    public string? Presence { get; set; }
    public string? PublicKey { get; set; }
}

/// <summary>
/// Validate requires a code that LinkCode.IsCanonical accepts and an expiry above zero.
/// </summary>
public sealed class LinkIssued : LinkMessage
{
    public string Code { get; set; } = "";
    public int ExpiresInSeconds { get; set; }
}

public sealed class Paired : LinkMessage
{
    public string RoomId { get; set; } = "";
    public string PeerName { get; set; } = "";
    public LinkRole PeerRole { get; set; }
    /// <summary>
    /// A null ip or country is left out of the JSON by the WhenWritingNull setting, and its absence
    /// is accepted.
    /// </summary>
    public string? PeerIp { get; set; }
    public string? PeerCountry { get; set; }
}

/// <summary>
/// Types with no fields fall to the default branch of Validate. Because unknown properties are
/// disallowed, a frame carrying anything besides "t" still fails to decode as malformed.
/// </summary>
public sealed class ApprovalRequired : LinkMessage { }

public sealed class Approved : LinkMessage { }

public sealed class Denied : LinkMessage
{
    public string Reason { get; set; } = "";
}

/// <summary>
/// Both lists default to empty; an explicit JSON null for either fails with "roster size".
/// </summary>
public sealed class Roster : LinkMessage
{
    public List<string> Characters { get; set; } = new();
    public List<RosterSquad> Squads { get; set; } = new();
}

/// <summary>
/// Not a LinkMessage, so it carries no "t" and is read only inside Roster.Squads.
/// </summary>
public sealed class RosterSquad
{
    public string Name { get; set; } = "";
    public List<string> Members { get; set; } = new();
}

/// <summary>Jpeg travels as base64.</summary>
public sealed class Thumbnail : LinkMessage
{
    /// <summary>
    /// Must pass the id rules. This is the only type allowed past the control frame size limit.
    /// </summary>
    public string Session { get; set; } = "";
    public byte[] Jpeg { get; set; } = [];
}

public sealed class Ping : LinkMessage { }

public sealed class Pong : LinkMessage { }

public sealed class Bye : LinkMessage
{
    public string Reason { get; set; } = "";
}

public sealed class ErrorMessage : LinkMessage
{
    /// <summary>
    /// Code must pass the id rules and Message the message rules; either failing gives "error".
    /// </summary>
    public string Code { get; set; } = "";
    public string Message { get; set; } = "";
}

public sealed class Reachable : LinkMessage { }

public sealed class Challenge : LinkMessage
{
    /// <summary>
    /// Only the nonce's shape is checked, through TrustCrypto.IsNonce.
    /// </summary>
    public string Nonce { get; set; } = "";
}

public sealed class Proof : LinkMessage
{
    /// <summary>
    /// Validate checks only the shapes of the key, nonce and signature. It does not verify the
    /// signature.
    /// </summary>
    public string PublicKey { get; set; } = "";
    public string Nonce { get; set; } = "";
    public string Signature { get; set; } = "";
}

public sealed class TrustOffer : LinkMessage
{
    /// <summary>
    /// TrustOffer and TrustAccept share the same rules: a public key of valid shape and a name that
    /// passes TextRules.IsName, or else "trust".
    /// </summary>
    public string PublicKey { get; set; } = "";
    public string Name { get; set; } = "";
}

public sealed class TrustAccept : LinkMessage
{
    public string PublicKey { get; set; } = "";
    public string Name { get; set; } = "";
}

public sealed class PresenceChallenge : LinkMessage
{
    public string Nonce { get; set; } = "";
}

public sealed class PresenceProof : LinkMessage
{
    /// <summary>
    /// Only the signature's shape is checked; a bad one fails with "proof".
    /// </summary>
    public string Signature { get; set; } = "";
}

/// <summary>The answer to a bundle request; when Allowed, the header of the chunks that follow.</summary>
public sealed class BundleResult : LinkMessage
{
    /// <summary>
    /// Checked by BundleTransfer.ValidateResult instead of the codec's own field tests.
    /// </summary>
    public int Id { get; set; }
    public BundleState State { get; set; }
    public int Size { get; set; }
    public int Chunks { get; set; }
    public string Sha256 { get; set; } = "";
    public bool Trusted { get; set; }
}

/// <summary>Data travels as base64.</summary>
public sealed class BundleChunk : LinkMessage
{
    public int Id { get; set; }
    public int Index { get; set; }
    public byte[] Data { get; set; } = [];
}
