using VALNOTRA.RemoteLink.Protocol;

namespace VALNOTRA.Desktop.RemoteLink;

public sealed record TrustResult(bool Ok, string Reason, string PeerFingerprint)
{
    public static TrustResult Success(string fingerprint) => new(true, "", fingerprint);
    public static TrustResult Fail(string reason) => new(false, reason, "");
}

/// <summary>
/// The no-code handshake after a presence pairing. The controlled computer challenges first; the
/// controlling one answers with its Proof and its own Challenge; the controlled one checks the key
/// against its stored controllers and answers that Challenge. Each side thus proves it holds the
/// key the other has pinned. Reasons: "not-trusted", "bad-proof", "closed", "protocol".
/// </summary>
public static class TrustHandshake
{
    private const string HostPurpose = "host-proof", RemotePurpose = "remote-proof";

    /// <summary>The controlled side. <paramref name="controllerKeyFor"/> maps a fingerprint to the stored key.</summary>
    public static async Task<TrustResult> ControlledAsync(RemoteLinkClient client, LinkIdentity identity,
        Func<string, string?> controllerKeyFor, CancellationToken ct)
    {
        var nonce = LinkIdentity.NewNonce();
        await client.SendAsync(new Challenge { Nonce = nonce }, ct).ConfigureAwait(false);
        var m = await NextAsync(client, ct).ConfigureAwait(false);
        if (m is not Proof p) return TrustResult.Fail(m is null ? "closed" : "protocol");
        var fp = TrustCrypto.Fingerprint(p.PublicKey);
        if (fp is null || controllerKeyFor(fp) != p.PublicKey) return TrustResult.Fail("not-trusted");
        if (p.Nonce != nonce || !LinkIdentity.Verify(p.PublicKey, HostPurpose, nonce, p.Signature))
            return TrustResult.Fail("bad-proof");
        m = await NextAsync(client, ct).ConfigureAwait(false);
        if (m is not Challenge c) return TrustResult.Fail(m is null ? "closed" : "protocol");
        await client.SendAsync(Prove(identity, RemotePurpose, c.Nonce), ct).ConfigureAwait(false);
        return TrustResult.Success(fp);
    }

    /// <summary>The controlling side, expecting the peer to hold <paramref name="peerPublicKey"/>.</summary>
    public static async Task<TrustResult> ControllingAsync(RemoteLinkClient client, LinkIdentity identity,
        string peerPublicKey, CancellationToken ct)
    {
        var m = await NextAsync(client, ct).ConfigureAwait(false);
        if (m is not Challenge c) return TrustResult.Fail(Closed(m));
        var nonce = LinkIdentity.NewNonce();
        await client.SendAsync(Prove(identity, HostPurpose, c.Nonce), ct).ConfigureAwait(false);
        await client.SendAsync(new Challenge { Nonce = nonce }, ct).ConfigureAwait(false);
        m = await NextAsync(client, ct).ConfigureAwait(false);
        if (m is not Proof p) return TrustResult.Fail(Closed(m));
        if (p.PublicKey != peerPublicKey) return TrustResult.Fail("not-trusted");
        if (p.Nonce != nonce || !LinkIdentity.Verify(p.PublicKey, RemotePurpose, nonce, p.Signature))
            return TrustResult.Fail("bad-proof");
        return TrustResult.Success(TrustCrypto.Fingerprint(p.PublicKey)!);
    }

    /// <summary>A Bye or denial carries the peer's reason; a bare close means the handshake was cut.</summary>
    private static string Closed(LinkMessage? m) => m switch
    {
        null => "closed",
        Bye b => b.Reason,
        Denied d => d.Reason,
        _ => "protocol",
    };

    private static Proof Prove(LinkIdentity identity, string purpose, string nonce) =>
        new() { PublicKey = identity.PublicKey, Nonce = nonce, Signature = identity.Sign(purpose, nonce) };

    /// <summary>The next message that is not a keep-alive.</summary>
    private static async Task<LinkMessage?> NextAsync(RemoteLinkClient client, CancellationToken ct)
    {
        LinkMessage? m;
        do m = await client.ReceiveAsync(ct).ConfigureAwait(false);
        while (m is Ping or Pong);
        return m;
    }
}
