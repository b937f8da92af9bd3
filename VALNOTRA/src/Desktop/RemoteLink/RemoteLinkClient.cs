using System.Net.WebSockets;
using System.Text;
using VALNOTRA.RemoteLink.Protocol;

namespace VALNOTRA.Desktop.RemoteLink;

/// <summary>
/// One WebSocket to the relay: the host role dials <see cref="ProtocolInfo.HostPath"/>, the remote
/// role <see cref="ProtocolInfo.RemotePath"/>. Every frame is one text message through
/// <see cref="WireCodec"/>. Sends are serialized (one writer at a time); one reader at a time.
/// Relay refusals (<see cref="ErrorMessage"/>) during setup surface as
/// <see cref="RemoteLinkProtocolException"/> with their code.
/// </summary>
public sealed class RemoteLinkClient : IAsyncDisposable
{
    private readonly Uri _relay;
    private readonly LinkRole _role;
    private readonly string _name;
    private readonly ClientWebSocket _ws = new();
    private readonly SemaphoreSlim _send = new(1, 1);
    private readonly byte[] _buf = new byte[Limits.MaxFrameBytes];
    private int _closed;

    public RemoteLinkClient(Uri relay, LinkRole role, string name)
    {
        _relay = relay;
        _role = role;
        _name = name;
    }

    public async Task ConnectAsync(CancellationToken ct)
    {
        var u = new UriBuilder(_relay) { Path = _role == LinkRole.Host ? ProtocolInfo.HostPath : ProtocolInfo.RemotePath };
        await _ws.ConnectAsync(u.Uri, ct).ConfigureAwait(false);
    }

    /// <summary>Remote role: announces itself for a one-time code and returns it.</summary>
    public async Task<LinkIssued> RequestLinkAsync(CancellationToken ct)
    {
        await SendAsync(new Hello { Role = _role, DisplayName = _name }, ct).ConfigureAwait(false);
        return await ExpectAsync<LinkIssued>(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Remote role: connects and registers this computer's fingerprint with the relay, proving it
    /// holds the key, so a trusted controller can reach it without a code.
    /// </summary>
    public async Task RegisterPresenceAsync(LinkIdentity identity, CancellationToken ct)
    {
        if (_ws.State == WebSocketState.None) await ConnectAsync(ct).ConfigureAwait(false);
        await SendAsync(new Hello { Role = _role, DisplayName = _name, Presence = identity.Fingerprint, PublicKey = identity.PublicKey }, ct).ConfigureAwait(false);
        var ch = await ExpectAsync<PresenceChallenge>(ct).ConfigureAwait(false);
        await SendAsync(new PresenceProof { Signature = identity.Sign("presence", ch.Nonce) }, ct).ConfigureAwait(false);
        await ExpectAsync<Reachable>(ct).ConfigureAwait(false);
    }

    public Task<Paired> WaitForPairedAsync(CancellationToken ct) => ExpectAsync<Paired>(ct);

    public async Task SendAsync(LinkMessage m, CancellationToken ct)
    {
        var bytes = WireCodec.Encode(m);
        // Text fields only: base64 image and bundle data would match short terms by chance.
        if (m is not (Thumbnail or BundleChunk) && OutboundGuard.Check(Encoding.UTF8.GetString(bytes), false) is { } term)
            throw new RemoteLinkProtocolException("refusing to send: " + term);
        await _send.WaitAsync(ct).ConfigureAwait(false);
        try { await _ws.SendAsync(bytes, WebSocketMessageType.Text, true, ct).ConfigureAwait(false); }
        finally { _send.Release(); }
    }

    /// <summary>The next message; null when the link closed. An invalid frame throws <see cref="RemoteLinkProtocolException"/>.</summary>
    public async Task<LinkMessage?> ReceiveAsync(CancellationToken ct)
    {
        var buf = _buf;
        var n = 0;
        var kind = FrameKind.Text;
        while (true)
        {
            if (_ws.State is not (WebSocketState.Open or WebSocketState.CloseSent)) return null;
            var r = await _ws.ReceiveAsync(n < buf.Length ? buf.AsMemory(n) : new byte[4096], ct).ConfigureAwait(false);
            if (r.MessageType == WebSocketMessageType.Close)
            {
                await CloseAsync("").ConfigureAwait(false);
                return null;
            }
            if (r.MessageType == WebSocketMessageType.Binary) kind = FrameKind.Binary;
            if (n >= buf.Length) kind = FrameKind.TooBig;
            else n += r.Count;
            if (r.EndOfMessage) break;
        }
        if (kind != FrameKind.Text) throw new RemoteLinkProtocolException(kind == FrameKind.TooBig ? "frame size" : "binary frame");
        if (!WireCodec.TryDecode(buf.AsSpan(0, n), out var m, out var error)) throw new RemoteLinkProtocolException(error);
        return m;
    }

    /// <summary>Says goodbye with the reason (empty: none) and closes; never throws, at most 2 s.</summary>
    public async Task CloseAsync(string reason)
    {
        if (Interlocked.Exchange(ref _closed, 1) == 1) return;
        try
        {
            using var to = new CancellationTokenSource(2000);
            if (reason.Length > 0 && _ws.State == WebSocketState.Open)
                await SendAsync(new Bye { Reason = reason }, to.Token).ConfigureAwait(false);
            await _send.WaitAsync(to.Token).ConfigureAwait(false);
            try
            {
                if (_ws.State is WebSocketState.Open or WebSocketState.CloseReceived)
                    await _ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, reason, to.Token).ConfigureAwait(false);
            }
            finally { _send.Release(); }
        }
        catch { }
    }

    public ValueTask DisposeAsync()
    {
        _ws.Dispose();
        return ValueTask.CompletedTask;
    }

    /// <summary>Skips keep-alives; a relay error or any other message before the expected one fails the step.</summary>
    private async Task<T> ExpectAsync<T>(CancellationToken ct) where T : LinkMessage
    {
        while (true)
        {
            var m = await ReceiveAsync(ct).ConfigureAwait(false);
            switch (m)
            {
                case T t: return t;
                case Ping or Pong: continue;
                case ErrorMessage e: throw new RemoteLinkProtocolException("relay: " + e.Message, e.Code);
                case null: throw new RemoteLinkProtocolException("link closed");
                default: throw new RemoteLinkProtocolException("unexpected " + m.GetType().Name);
            }
        }
    }
}
