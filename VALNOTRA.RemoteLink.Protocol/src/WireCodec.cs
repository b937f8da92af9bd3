/*
 * Turns link messages into UTF-8 JSON and back, and checks each decoded message against per-type
 * rules. TryDecode is the receive path: a size check, strict deserialization with the shared
 * options, a tighter cap for anything but a thumbnail, then Validate. Encode sends with the same
 * options, and Validate can also be called on its own.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VALNOTRA.RemoteLink.Protocol;

public static class WireCodec
{
    /// <summary>
    /// Built once and shared by Encode and TryDecode, so both directions agree on names and enum
    /// spellings.
    /// </summary>
    private static readonly JsonSerializerOptions Options = Create();

    /// <summary>
    /// Unknown properties make deserialization throw, which TryDecode reports as malformed. Enums
    /// travel only as camelCase strings, so a numeric value is rejected. Nulls are omitted on
    /// write, and metadata properties may appear anywhere in the object.
    /// </summary>
    private static JsonSerializerOptions Create() => new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        AllowOutOfOrderMetadataProperties = true,
        MaxDepth = 8,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: false) }
    };

    /// <summary>Wire token of a command kind (camelCase enum name).</summary>
    public static string KindName(CommandKind k) =>
        JsonNamingPolicy.CamelCase.ConvertName(k.ToString());

    /// <summary>
    /// No size limit is checked here; the caps apply only when TryDecode receives the frame.
    /// </summary>
    public static byte[] Encode(LinkMessage m) =>
        JsonSerializer.SerializeToUtf8Bytes(m, Options);

    /// <summary>Decode + validate one frame. Unknown or invalid is false
    /// with a short error.</summary>
    public static bool TryDecode(ReadOnlySpan<byte> frame, out LinkMessage message, out string error)
    {
        message = null;
        error = "";
        // Size is checked before any parsing: an empty frame or one over 409,600 bytes is rejected
        // unread.
        if (frame.Length == 0 || frame.Length > Limits.MaxFrameBytes)
        {
            error = "frame size";
            return false;
        }
        try
        {
            message = JsonSerializer.Deserialize<LinkMessage>(frame, Options);
        }
        catch (Exception)
        {
            error = "malformed"; // same message for every malformed shape
            return false;
        }
        // A JSON null literal parses without throwing but yields no message.
        if (message is null)
        {
            error = "malformed";
            return false;
        }

        // Per-type cap: text messages share the 16 KB control
        // limit; only a thumbnail may carry a full JPEG.
        if (message.GetType() != typeof(Thumbnail) && frame.Length > Limits.MaxControlFrameBytes)
        {
            // Example: a 20,000-byte Hello passes the first check but exceeds 16,384 and fails
            // here. The message is cleared, so no partly accepted object escapes.
            message = null;
            error = "frame size";
            return false;
        }

        // Content rules run last, only on frames that parsed and fit their cap.
        var res = Validate(message);
        if (!res.Ok)
        {
            message = null;
            error = res.Error;
            return false;
        }
        return true;
    }

    /// <summary>
    /// Dispatches on the runtime type. Each case returns on its first broken rule with a short tag,
    /// and types without a case pass unchecked.
    /// </summary>
    public static ValidationResult Validate(LinkMessage m)
    {
        switch (m)
        {
            case null:
                return ValidationResult.Fail("null");
            case Hello h:
                // The version must match exactly, and the name and role are checked before the
                // role-specific rules.
                if (h.ProtocolVersion != ProtocolInfo.Version)
                    return ValidationResult.Fail("version");
                if (!TextRules.IsName(h.DisplayName) || !Enum.IsDefined(h.Role))
                    return ValidationResult.Fail("hello");
                if (h.Role == LinkRole.Host)
                {
                    // Host: no key, no presence; either a peer
                    // fingerprint or a code, not both.
                    if (h.Presence is not null || h.PublicKey is not null)
                        return ValidationResult.Fail("presence");
                    // Example: a host Hello with Peer set needs no Code and a fingerprint-shaped
                    // Peer. With Peer null, a Code of at most 32 characters is required.
                    if (h.Peer is not null)
                    {
                        if (h.Code is not null || !TrustCrypto.IsFingerprint(h.Peer))
                            return ValidationResult.Fail("peer");
                    }
                    else if (h.Code is null || h.Code.Length > 32)
                        return ValidationResult.Fail("code");
                }
                else
                {
                    // Remote: never a peer or a code; a public key needs a presence.
                    if (h.Peer is not null)
                        return ValidationResult.Fail("peer");
                    // A presence, when sent, must be fingerprint-shaped, and a key must also pass
                    // the public-key shape check.
                    if (h.Presence is not null && !TrustCrypto.IsFingerprint(h.Presence))
                        return ValidationResult.Fail("presence");
                    if (h.PublicKey is not null && (h.Presence is null
                        || !TrustCrypto.IsPublicKeyShape(h.PublicKey)))
                        return ValidationResult.Fail("publicKey");
                    if (h.Code is not null)
                        return ValidationResult.Fail("code");
                }
                return ValidationResult.Valid;
            case LinkIssued l:
                // A lifetime of zero seconds fails, as does any code not already in canonical
                // form.
                if (!LinkCode.IsCanonical(l.Code) || l.ExpiresInSeconds <= 0)
                    return ValidationResult.Fail("code");
                return ValidationResult.Valid;
            case Paired p:
                // PeerIp and PeerCountry are optional. When present, the IP is at most 45
                // characters and the country at most 3 ASCII letters or digits.
                if (!TextRules.IsId(p.RoomId) || !TextRules.IsName(p.PeerName)
                    || !Enum.IsDefined(p.PeerRole)
                    || (p.PeerIp is not null && (p.PeerIp.Length > 45
                        || p.PeerIp.Any(ch => !(char.IsAsciiHexDigit(ch)
                            || ch is '.' or ':' or '%')))) // IP literals only
                    || (p.PeerCountry is not null && (p.PeerCountry.Length > 3
                        || p.PeerCountry.Any(ch => !char.IsAsciiLetterOrDigit(ch)))))
                    return ValidationResult.Fail("paired");
                return ValidationResult.Valid;
            case Denied d:
                // An empty reason is accepted. Any other reason must pass the message text rule.
                if (d.Reason.Length != 0 && !TextRules.IsMessage(d.Reason))
                    return ValidationResult.Fail("reason");
                return ValidationResult.Valid;
            case Command c:
                return CommandValidator.Validate(c);
            case CommandResult r:
                // A result id of zero is accepted; only negative ids fail.
                if (r.Id < 0 || !TextRules.IsMessage(r.Message))
                    return ValidationResult.Fail("result");
                return ValidationResult.Valid;
            case Roster r:
                // Both lists must be present and hold at most 200 entries each, and every
                // character must be a valid name.
                if (r.Characters is null || r.Squads is null
                    || r.Characters.Count > Limits.MaxRosterEntries
                    || r.Squads.Count > Limits.MaxRosterEntries)
                    return ValidationResult.Fail("roster size");
                if (!r.Characters.All(TextRules.IsName))
                    return ValidationResult.Fail("roster name");
                // The first null squad, bad name or squad over 50 members fails the whole roster.
                foreach (var s in r.Squads)
                {
                    if (s is null || !TextRules.IsName(s.Name) || s.Members is null
                        || s.Members.Count > Limits.MaxSquadMembers
                        || !s.Members.All(TextRules.IsName))
                        return ValidationResult.Fail("roster squad");
                }
                return ValidationResult.Valid;
            case Thumbnail t:
                if (!TextRules.IsId(t.Session))
                    return ValidationResult.Fail("session");
                // The four-byte floor guarantees that the header bytes read below exist.
                if (t.Jpeg is null || t.Jpeg.Length < 4
                    || t.Jpeg.Length > Limits.MaxThumbnailJpegBytes)
                    return ValidationResult.Fail("jpeg size");
                // The first two bytes must be 0xFF 0xD8, the JPEG start-of-image marker. The first
                // byte is shifted into b0 and compared as 0xFF00.
                if ((uint)t.Jpeg[0] << 8 is var b0 && b0 != 0xFF00u
                    || t.Jpeg[1] != 0xD8)
                    return ValidationResult.Fail("not jpeg");
                return ValidationResult.Valid;
            case BundleResult br:
                return BundleTransfer.ValidateResult(br);
            case BundleChunk bc:
                // The index must lie in 0 to 910, and the data must be non-empty and at most 9,216
                // bytes.
                if (bc.Id < 0 || bc.Index < 0
                    || bc.Index >= 911
                    || bc.Data is null || bc.Data.Length == 0
                    || bc.Data.Length > Limits.BundleChunkBytes)
                    return ValidationResult.Fail("chunk");
                return ValidationResult.Valid;
            case Bye b:
                // The bye reason follows the identifier rule, not the free-text message rule.
                if (!TextRules.IsId(b.Reason))
                    return ValidationResult.Fail("reason");
                return ValidationResult.Valid;
            case ErrorMessage e:
                if (!TextRules.IsId(e.Code) || !TextRules.IsMessage(e.Message))
                    return ValidationResult.Fail("error");
                return ValidationResult.Valid;
            case Challenge c:
                if (!TrustCrypto.IsNonce(c.Nonce))
                    return ValidationResult.Fail("challenge");
                return ValidationResult.Valid;
            case PresenceChallenge pc:
                if (!TrustCrypto.IsNonce(pc.Nonce))
                    return ValidationResult.Fail("challenge");
                return ValidationResult.Valid;
            case PresenceProof pp:
                if (!TrustCrypto.IsSignatureShape(pp.Signature))
                    return ValidationResult.Fail("proof");
                return ValidationResult.Valid;
            case Proof pr:
                // Key, nonce and signature must all pass their shape checks; only shapes are
                // tested here.
                if (!TrustCrypto.IsPublicKeyShape(pr.PublicKey)
                    || !TrustCrypto.IsNonce(pr.Nonce)
                    || !TrustCrypto.IsSignatureShape(pr.Signature))
                    return ValidationResult.Fail("proof");
                return ValidationResult.Valid;
            case TrustOffer t:
                // Offer and accept share identical rules: key shape plus a valid name.
                if (!TrustCrypto.IsPublicKeyShape(t.PublicKey) || !TextRules.IsName(t.Name))
                    return ValidationResult.Fail("trust");
                return ValidationResult.Valid;
            case TrustAccept a:
                if (!TrustCrypto.IsPublicKeyShape(a.PublicKey) || !TextRules.IsName(a.Name))
                    return ValidationResult.Fail("trust");
                return ValidationResult.Valid;
            default:
                return ValidationResult.Valid;
        }
    }
}
