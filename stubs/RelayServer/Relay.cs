// Stand-in for the remote-link relay web service (an outside host) on loopback:
// GET /health, /ws/remote (a computer to be controlled: gets a one-time code, or registers its presence
// by proving its key) and /ws/host (a controller: presents a code, or a trusted fingerprint).
// Pairs the two, sends Paired to both, then forwards frames both ways; answers Ping with Pong itself.
// Refusals are ErrorMessage frames with the codes RemoteLinkErrors.FromRelay knows, then a close.
using System.Net.WebSockets;
using System.Security.Cryptography;
using VALNOTRA.Desktop.RemoteLink;
using VALNOTRA.RemoteLink.Protocol;

namespace VALNOTRA.Stubs.RelayServer;

public sealed class Relay
{
    public const int CodeSeconds = 300;

    private readonly object _gate = new();
    private readonly Dictionary<string, (Conn Remote, DateTime Expires)> _codes = new();
    private readonly Dictionary<string, Conn> _presence = new();

    /// <summary>A bare port (first arg) binds http://127.0.0.1:port; otherwise --urls, else a free loopback port.</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args.Length > 0 && int.TryParse(args[0], out _) ? args[1..] : args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        if (args.Length > 0 && int.TryParse(args[0], out var port)) app.Urls.Add("http://127.0.0.1:" + port);
        else if (string.IsNullOrEmpty(builder.Configuration["urls"])) app.Urls.Add("http://127.0.0.1:0");
        var relay = new Relay();
        app.UseWebSockets();
        app.MapGet("/health", () => Results.Ok(new { status = "ok" }));
        app.Map(ProtocolInfo.RemotePath, ctx => relay.AcceptAsync(ctx, LinkRole.Remote));
        app.Map(ProtocolInfo.HostPath, ctx => relay.AcceptAsync(ctx, LinkRole.Host));
        return app;
    }

    /// <summary>The ws:// address of a started app, for YS_REMOTE_LINK_RELAY.</summary>
    public static string WsUrl(WebApplication app) => app.Urls.First().Replace("http://", "ws://");

    private async Task AcceptAsync(HttpContext ctx, LinkRole role)
    {
        if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
        var conn = new Conn(await ctx.WebSockets.AcceptWebSocketAsync(), ctx.Connection.RemoteIpAddress?.ToString());
        var ct = ctx.RequestAborted;
        try
        {
            var error = await (await conn.ReceiveAsync(ct) is { } frame && WireCodec.TryDecode(frame, out var m, out _)
                && m is Hello h && h.Role == role
                ? role == LinkRole.Remote ? OpenRemoteAsync(conn, h, ct) : OpenHostAsync(conn, h, ct)
                : Task.FromResult<string?>("bad-hello"));
            if (error is not null) { await conn.RefuseAsync(error); return; }
            // Not RequestAborted: Kestrel fires it when the peer's FIN arrives, while its last frames (a Denied,
            // a Bye) may still wait unread. The socket's own close or abort ends the pump.
            await PumpAsync(conn, CancellationToken.None);
        }
        catch (Exception) when (ct.IsCancellationRequested || conn.Socket.State != WebSocketState.Open) { }
        finally
        {
            Forget(conn);
            if (conn.Peer.Task.IsCompletedSuccessfully) await conn.Peer.Task.Result.CloseAsync();
            await conn.CloseAsync();
        }
    }

    private async Task<string?> OpenRemoteAsync(Conn conn, Hello h, CancellationToken ct)
    {
        conn.Name = h.DisplayName;
        if (h.Presence is null)
        {
            var code = string.Concat(Enumerable.Range(0, LinkCode.Length).Select(_ => LinkCode.Alphabet[RandomNumberGenerator.GetInt32(LinkCode.Alphabet.Length)]));
            lock (_gate) _codes[code] = (conn, DateTime.UtcNow.AddSeconds(CodeSeconds));
            await conn.SendAsync(new LinkIssued { Code = code, ExpiresInSeconds = CodeSeconds });
            return null;
        }
        var nonce = LinkIdentity.NewNonce();
        await conn.SendAsync(new PresenceChallenge { Nonce = nonce });
        if (await conn.ReceiveAsync(ct) is not { } frame || !WireCodec.TryDecode(frame, out var m, out _) || m is not PresenceProof p
            || TrustCrypto.Fingerprint(h.PublicKey) != h.Presence || !LinkIdentity.Verify(h.PublicKey, "presence", nonce, p.Signature))
            return "not-trusted";
        lock (_gate) _presence[h.Presence] = conn;
        await conn.SendAsync(new Reachable());
        return null;
    }

    private async Task<string?> OpenHostAsync(Conn conn, Hello h, CancellationToken ct)
    {
        conn.Name = h.DisplayName;
        Conn? remote;
        lock (_gate)
        {
            if (h.Peer is not null)
            {
                if (!_presence.Remove(h.Peer, out remote)) return "peer-offline";
            }
            else
            {
                if (!_codes.Remove(h.Code!, out var entry)) return "link-invalid";
                if (entry.Expires < DateTime.UtcNow) return "link-expired";
                remote = entry.Remote;
            }
            // Claimed before Paired goes out, so the remote's first frames wait for the pairing.
            remote.Claimed = conn.Claimed = true;
        }
        var room = Guid.NewGuid().ToString("N");
        try
        {
            await remote.SendAsync(new Paired { RoomId = room, PeerName = conn.Name, PeerRole = LinkRole.Host, PeerIp = conn.Ip });
            await conn.SendAsync(new Paired { RoomId = room, PeerName = remote.Name, PeerRole = LinkRole.Remote, PeerIp = remote.Ip });
        }
        finally
        {
            // Set even when a send fails, so a claimed side's pump never waits for a peer forever.
            conn.Peer.TrySetResult(remote);
            remote.Peer.TrySetResult(conn);
        }
        return null;
    }

    /// <summary>Forwards every frame to the peer once paired; frames before pairing are dropped. Ends when this side closes.</summary>
    private static async Task PumpAsync(Conn conn, CancellationToken ct)
    {
        while (await conn.ReceiveAsync(ct) is { } frame)
        {
            if (FramePeek.TryPeek(frame, out var type, out _) && type == MessageTypes.Ping) { await conn.SendAsync(new Pong()); continue; }
            if (!conn.Claimed) continue;
            var peer = await conn.Peer.Task.WaitAsync(ct);
            await peer.SendRawAsync(frame);
        }
    }

    private void Forget(Conn conn)
    {
        lock (_gate)
        {
            foreach (var k in _codes.Where(kv => kv.Value.Remote == conn).Select(kv => kv.Key).ToList()) _codes.Remove(k);
            foreach (var k in _presence.Where(kv => kv.Value == conn).Select(kv => kv.Key).ToList()) _presence.Remove(k);
        }
    }

    private sealed class Conn(WebSocket socket, string? ip)
    {
        private readonly SemaphoreSlim _send = new(1, 1);
        public WebSocket Socket { get; } = socket;
        public string? Ip { get; } = ip;
        public string Name { get; set; } = "";
        public volatile bool Claimed;
        public TaskCompletionSource<Conn> Peer { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public Task SendAsync(LinkMessage m) => SendRawAsync(WireCodec.Encode(m));

        public async Task SendRawAsync(byte[] frame)
        {
            await _send.WaitAsync();
            try { if (Socket.State == WebSocketState.Open) await Socket.SendAsync(frame, WebSocketMessageType.Text, true, CancellationToken.None); }
            finally { _send.Release(); }
        }

        public async Task RefuseAsync(string code)
        {
            try { await SendAsync(new ErrorMessage { Code = code, Message = code }); } catch { }
        }

        /// <summary>One whole text message, or null on close or oversize.</summary>
        public async Task<byte[]?> ReceiveAsync(CancellationToken ct)
        {
            var buf = new byte[Limits.MaxFrameBytes];
            var n = 0;
            while (true)
            {
                var r = await Socket.ReceiveAsync(buf.AsMemory(n), ct);
                if (r.MessageType == WebSocketMessageType.Close) return null;
                n += r.Count;
                if (r.EndOfMessage) return buf[..n];
                if (n == buf.Length) return null;
            }
        }

        public async Task CloseAsync()
        {
            await _send.WaitAsync();
            try
            {
                if (Socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
                    await Socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", new CancellationTokenSource(2000).Token);
            }
            catch { }
            finally { _send.Release(); }
        }
    }
}
