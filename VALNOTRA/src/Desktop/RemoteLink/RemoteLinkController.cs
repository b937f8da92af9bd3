/*
 * Runs the controlling side of a remote link. It holds at most one Session, moves State from Idle
 * to Connecting to Connected and back, and publishes the peer's roster, thumbnails, latency and
 * last error key through Changed. Begin claims the session slot under _gate, Advance and
 * StartConnected move state only while that session is still current, and StartConnected starts
 * the receive and ping loops. ReceiveLoopAsync dispatches incoming messages, completes waiting
 * commands by id, and always finishes in EndAsync, which tears down by instance and resets shared
 * state only for the current session. SendAsync and RequestBundleAsync draw ids from one counter,
 * and removing trust on this computer drops the live link.
 */
using System.Diagnostics;
using System.Linq;
using VALNOTRA.Desktop.Services;
using VALNOTRA.RemoteLink.Protocol;

namespace VALNOTRA.Desktop.RemoteLink;

public sealed partial class RemoteLinkController
{
    /// <summary>
    /// Read on each use, so the TrustAccept reply carries the computer name as configured at that
    /// moment.
    /// </summary>
    private readonly Func<RemoteLinkSettings> _settings;
    private readonly DesktopLogger _log;
    /// <summary>
    /// Guards _session, State and the peer fields. ResetLocked takes the _pending lock while
    /// holding _gate, so the lock order is _gate, then _pending.
    /// </summary>
    private readonly object _gate = new();
    private Session? _session;
    /// <summary>
    /// One counter serves both bundle requests and commands, so a CommandResult id maps to a single
    /// waiter.
    /// </summary>
    private int _nextId = 1;
    /// <summary>
    /// Each entry leaves on its result, on send failure or timeout, or when ResetLocked cancels
    /// every waiter.
    /// </summary>
    private readonly Dictionary<int, TaskCompletionSource<CommandResult>> _pending = new();

    /// <summary>
    /// Empty means the link was not made through a trusted row; TrustOffer is only handled while it
    /// is empty.
    /// </summary>
    public string PeerFingerprint { get; private set; } = "";

    public RemoteLinkController(Func<RemoteLinkSettings> settings, DesktopLogger? log = null,
        RemoteTrustStore? trust = null, Func<LinkIdentity>? identity = null)
    {
        _settings = settings;
        _log = log ?? DesktopLog.Default;
        _trust = trust;
        _identity = identity;
        Bundle = new(DefaultBundleDir, m => _log.Info("remote-link", m));
        // Monitor.IsEntered checks only the current thread. Bundle changes raised from ResetLocked
        // under _gate are not forwarded, and EndAsync raises Changed itself once the lock is
        // released.
        Bundle.Changed += () => { if (!Monitor.IsEntered(_gate)) Changed?.Invoke(); };
        // Lets deletion of this computer's trust row drop a link that is already live.
        if (_trust is not null) _trust.Removed += OnTrustRemoved;
    }

    public RemoteControllerState State { get; private set; }
    public string PeerName { get; private set; } = "";
    public IReadOnlyList<string> Characters { get; private set; } = Array.Empty<string>();
    public IReadOnlyList<RosterSquad> Squads { get; private set; } = Array.Empty<RosterSquad>();
    public Dictionary<string, byte[]> LastThumbnails { get; } = new();
    public int? LatencyMs { get; private set; }
    public string? LastErrorKey { get; private set; }

    public event Action? Changed;

    public RemoteBundleRequester Bundle { get; }

    /// <summary>
    /// Where an operator bundle request saves, on the CONTROLLER: a per-user data directory
    /// under LocalApplicationData.
    /// </summary>
    public static string DefaultBundleDir() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarteTro", "remote-bundles");

    /// <summary>Sends the one enrolled command. False unless there is a live controlling link.</summary>
    public async Task<bool> RequestBundleAsync()
    {
        // Volatile read because _session is read here without taking _gate.
        var s = System.Threading.Volatile.Read(ref _session);
        var client = s?.Client;
        if (client is null || State != RemoteControllerState.Connected) return false;
        int id;
        // The id is taken before TryBegin, so a refused TryBegin simply consumes it.
        lock (_pending) id = _nextId++;
        if (!Bundle.TryBegin(id, PeerName)) return false;
        try
        {
            await client.SendAsync(CommandValidator.RequestBundle(id), s!.Cts.Token).ConfigureAwait(false);
        }
        catch
        {
            // Reports the failure through the same path as a peer's result, so Bundle leaves its
            // waiting state.
            Bundle.OnCommandResult(new CommandResult { Id = id, Ok = false, Message = "not sent" });
            return false;
        }
        return true;
    }

    private readonly RemoteTrustStore? _trust;
    private readonly Func<LinkIdentity>? _identity;
    private readonly Stopwatch _pingClock = new();

    /// <summary>
    /// True when the last trusted connect was cut mid-handshake; <see cref="ConnectTrustedAsync"/>
    /// then retries once.
    /// </summary>
    private volatile bool _handshakeCut;

    /// <summary>
    /// TEST SEAM ONLY: awaited after the relay close and before the session is ended, so a test
    /// can act deterministically inside that window.
    /// </summary>
    internal Func<string, Task>? PauseForTest;

    /// <summary>
    /// Returns null when a session exists or State is not Idle, which allows one connect at a time.
    /// The session token is linked to the external one, so the caller's cancellation also cancels
    /// the session.
    /// </summary>
    private Session? Begin(Uri relay, string name, CancellationToken external)
    {
        Session s;
        lock (_gate)
        {
            if (_session is not null || State != RemoteControllerState.Idle) return null;
            _session = s = new(new(relay, LinkRole.Host, name), CancellationTokenSource.CreateLinkedTokenSource(external));
            State = RemoteControllerState.Connecting;
            LastErrorKey = null;
        }
        Changed?.Invoke();
        return s;
    }

    /// <summary>
    /// Returns false once s has ended or been replaced, so a late handshake step cannot overwrite a
    /// newer session's state. Null arguments leave their fields unchanged.
    /// </summary>
    private bool Advance(Session s, RemoteControllerState to, string? peerName = null, string? peerFingerprint = null)
    {
        lock (_gate)
        {
            if (!ReferenceEquals(_session, s)) return false;
            if (peerName is not null) PeerName = peerName;
            if (peerFingerprint is not null) PeerFingerprint = peerFingerprint;
            State = to;
        }
        Changed?.Invoke();
        return true;
    }

    private bool StartConnected(Session s, string peerName, string peerFingerprint = "")
    {
        // PeerFingerprint is passed even when it is "", so a code-paired link stores an empty
        // fingerprint, and that is what enables TrustOffer handling.
        _log.Info("remote-link", "connected to \"" + peerName + "\"" + (peerFingerprint.Length > 0 ? " (trusted computer, no code)" : ""));
        if (!Advance(s, RemoteControllerState.Connected, null, peerFingerprint)) return false;
        var client = s.Client!;
        var ct = s.Cts.Token;
        // Both loops share the session token. When the receive loop ends it calls EndAsync, which
        // cancels the token and so stops the ping loop too.
        _ = Task.Run(() => ReceiveLoopAsync(s, client.ReceiveAsync, ct));
        _ = Task.Run(() => PingLoopAsync(client, ct));
        return true;
    }

    /// <summary>Waits for the peer's approval; null when approved, otherwise a displayable error key.</summary>
    private static async Task<string?> WaitApprovedAsync(RemoteLinkClient client, CancellationToken ct)
    {
        // Skips every other message until Approved, Denied, Bye or null. For example, Denied
        // "busy" gives RemoteLink_ErrBusy, and an unknown reason gives RemoteLink_ErrDenied.
        LinkMessage? m;
        do
        {
            m = await client.ReceiveAsync(ct).ConfigureAwait(false);
            if (m is Approved) return null;
            if (m is Denied d) return d.Reason switch
            {
                "timeout" => "RemoteLink_ErrTimedOut",
                "not-trusted" => "RemoteLink_ErrNotTrusted",
                "busy" => "RemoteLink_ErrBusy",
                _ => "RemoteLink_ErrDenied",
            };
        } while (m is not null and not Bye);
        // Reached when the link closed (null) or the peer said Bye before any answer.
        return "RemoteLink_ErrGeneric";
    }

    /// <summary>
    /// Connects through the saved trust store instead of asking for a pairing code, retrying once
    /// when the handshake was cut. Returns a displayable error key, NEVER a raw reason.
    /// </summary>
    public async Task<string> ConnectTrustedAsync(string fingerprint, CancellationToken external = default)
    {
        var first = await ConnectTrustedOnceAsync(fingerprint, external).ConfigureAwait(false);
        // Retries at most once, and only for the generic error with _handshakeCut set and the
        // caller not cancelling.
        if (first == "RemoteLink_ErrGeneric" && _handshakeCut && !external.IsCancellationRequested)
        {
            _log.Info("remote-link", "trusted connect was cut mid-handshake, re-reading the peer's presence once");
            first = await ConnectTrustedOnceAsync(fingerprint, external).ConfigureAwait(false);
        }
        return first;
    }

    private void OnTrustRemoved(IReadOnlyCollection<string> fps)
    {
        Session s;
        string fp, name;
        lock (_gate)
        {
            // Takes a snapshot under _gate; the rest runs outside the lock.
            s = _session!;
            fp = PeerFingerprint;
            name = PeerName;
            if (s is null || State != RemoteControllerState.Connected) return;
        }
        if (fp.Length == 0 || !fps.Contains(fp)) return;
        // The link stays up if another "controls" row for the same fingerprint remains.
        if (_trust!.Find(fp, "controls") is not null) return; // another controls row for this computer still stands
        _log.Info("remote-link", "\"" + name + "\" removed from trusted computers: connection dropped");
        var client = s.Client;
        // Runs off the trust store's calling thread; it is stored so tests can await it.
        TrustDropForTest = Task.Run(async () =>
        {
            // A best-effort notice with a 2-second limit. Any failure is swallowed so the
            // disconnect always follows.
            if (client is not null) { try { using var to = new CancellationTokenSource(2000); await client.SendAsync(new ErrorMessage { Code = "not-trusted", Message = "not-trusted" }, to.Token).ConfigureAwait(false); } catch { } }
            await (PauseForTest?.Invoke("trust-removed") ?? Task.CompletedTask).ConfigureAwait(false);
            await DisconnectAsync(s).ConfigureAwait(false);
        });
    }

    /// <summary>Test only: the local-removal disconnect's task, so a test can await it deterministically.</summary>
    internal Task TrustDropForTest { get; private set; } = Task.CompletedTask;

    private async Task PingLoopAsync(RemoteLinkClient client, CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // Restarted just before each Ping, and a Pong reads the elapsed time. A Pong that
                // arrives after the next restart (4 s later) is timed from the newer Ping.
                _pingClock.Restart();
                await client.SendAsync(new Ping(), ct).ConfigureAwait(false);
                await Task.Delay(4000, ct).ConfigureAwait(false);
            }
        }
        catch { }
    }

    /// <summary>
    /// Installs a session without a client directly as current and Connected, bypassing Begin.
    /// </summary>
    internal Task RunReceiveLoopForTestAsync(Func<CancellationToken, Task<LinkMessage?>> receive, CancellationToken ct)
    {
        Session s;
        lock (_gate) { s = _session = new(null, new CancellationTokenSource()); State = RemoteControllerState.Connected; }
        return ReceiveLoopAsync(s, receive, ct);
    }

    internal Task RunReceiveLoopForTestAsync(RemoteLinkClient client, Func<CancellationToken, Task<LinkMessage?>> receive, CancellationToken ct)
        => ReceiveLoopAsync(new(client, new CancellationTokenSource()), receive, ct);

    private async Task ReceiveLoopAsync(Session session, Func<CancellationToken, Task<LinkMessage?>> receive, CancellationToken ct)
    {
        var client = session.Client;
        string? err = null;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                LinkMessage? m;
                // A malformed message is skipped and the loop keeps reading.
                try { m = await receive(ct).ConfigureAwait(false); }
                catch (RemoteLinkProtocolException) { continue; }
                // A closed link or a peer Bye is a normal end, so err stays null.
                if (m is null or Bye) break;
                switch (m)
                {
                    case Roster r:
                        Characters = r.Characters; Squads = r.Squads; Changed?.Invoke();
                        break;
                    case Thumbnail t:
                        LastThumbnails[t.Session] = t.Jpeg; Changed?.Invoke();
                        break;
                    case Pong:
                        LatencyMs = (int)_pingClock.ElapsedMilliseconds; Changed?.Invoke();
                        break;
                    case Denied d:
                        // Other Denied reasons are ignored while connected.
                        if (d.Reason != "not-trusted") break;
                        err = "RemoteLink_ErrNotTrusted";
                        _log.Info("remote-link", "\"" + PeerName + "\" no longer trusts this computer");
                        // Leaves through finally, so EndAsync records the not-trusted key.
                        return;
                    case TrustOffer o when client is not null && _trust is not null && _identity is not null && PeerFingerprint.Length == 0:
                    {
                        // When Upsert returns null, no TrustAccept is sent and PeerFingerprint
                        // stays empty.
                        var fp = _trust.Upsert(o.Name, o.PublicKey, "controls");
                        if (fp is not null)
                        {
                            PeerFingerprint = fp;
                            // Answers with this computer's public key and its sanitized name.
                            await client.SendAsync(new TrustAccept
                            {
                                PublicKey = _identity.Invoke().PublicKey,
                                Name = SafeName(_settings.Invoke().ComputerName),
                            }, ct).ConfigureAwait(false);
                            _log.Info("remote-link", "\"" + o.Name + "\" is now a trusted computer (this computer controls it)");
                            Changed?.Invoke();
                        }
                        break;
                    }
                    case BundleResult or BundleChunk:
                        Bundle.OnMessage(m);
                        break;
                    case CommandResult cr:
                        // A result whose id matches the waiting bundle request goes to Bundle. Any
                        // other result completes its SendAsync waiter, and an unknown id is
                        // dropped.
                        if (cr.Id == Bundle.RequestId && Bundle.IsWaiting) Bundle.OnCommandResult(cr);
                        else
                        {
                            TaskCompletionSource<CommandResult>? tcs;
                            lock (_pending) _pending.Remove(cr.Id, out tcs);
                            tcs?.TrySetResult(cr);
                        }
                        break;
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // Logs only the exception type; a key already set is kept.
            _log.Warn("remote-link", "controlling link error: " + ex.GetType().Name);
            err ??= "RemoteLink_ErrGeneric";
        }
        finally { await EndAsync(session, err).ConfigureAwait(false); }
    }

    /// <summary>
    /// Sends a command and waits for its result. The result's <c>Message</c> is a closed
    /// key, never user text. <paramref name="timeout"/> overrides the 30 s wait for work the
    /// peer legitimately needs longer to answer (preflight / apply).
    /// </summary>
    public async Task<CommandResult?> SendAsync(Func<int, Command> make, TimeSpan? timeout = null)
    {
        // Returns null when not connected, when the send fails, on timeout, or when a reset
        // cancels the waiter.
        var s = System.Threading.Volatile.Read(ref _session);
        var client = s?.Client;
        if (client is null || State != RemoteControllerState.Connected) return null;
        // Continuations run asynchronously, so completing the result does not run the caller's
        // code on the receive loop.
        var tcs = new TaskCompletionSource<CommandResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        int id;
        // Registered before sending, so a fast result still finds its waiter.
        lock (_pending) { id = _nextId++; _pending[id] = tcs; }
        var cmd = make(id);
        try
        {
            await client.SendAsync(cmd, s!.Cts.Token).ConfigureAwait(false);
            // Never the wire text: confirmation text and the queued text are exactly what
            // this copy must not leak.
            _log.Info("remote-link", "command sent kind=" + WireCodec.KindName(cmd.Kind));
            // The timer starts only after the send completes. With no timeout given, the wait is
            // 30 seconds.
            using var to = new CancellationTokenSource(timeout ?? TimeSpan.FromSeconds(30));
            // Cancellation surfaces as an exception, which the catch below turns into null.
            await using var _ = to.Token.Register(() => tcs.TrySetCanceled());
            return await tcs.Task.ConfigureAwait(false);
        }
        catch
        {
            // Removes the entry if no result has removed it already.
            lock (_pending) _pending.Remove(id);
            return null;
        }
    }

    public async Task DisconnectAsync()
    {
        Session s;
        lock (_gate)
        {
            s = _session!;
            // With no session, this still resets to Idle and clears LastErrorKey, which dismisses
            // a shown error.
            if (s is null) { ResetLocked(null); }
        }
        if (s is null) { Changed?.Invoke(); return; }
        await DisconnectAsync(s).ConfigureAwait(false);
    }

    private async Task DisconnectAsync(Session s)
    {
        // Closes with a reason before tearing down, so the peer is told first.
        if (s.Client is not null) await s.Client.CloseAsync("user-disconnect").ConfigureAwait(false);
        await (PauseForTest?.Invoke("disconnect") ?? Task.CompletedTask).ConfigureAwait(false);
        await EndAsync(s, null).ConfigureAwait(false);
    }

    /// <summary>
    /// Can run twice for one session (a disconnect, then the receive loop's finally). The second
    /// call finds it is no longer current and changes nothing.
    /// </summary>
    private async Task EndAsync(Session s, string? err)
    {
        // Cancelling first stops both loops and any pending send before the client is disposed.
        try { s.Cts.Cancel(); } catch { }
        if (s.Client is not null) { try { await s.Client.DisposeAsync().ConfigureAwait(false); } catch { } }
        bool wasCurrent, stale;
        bool wasConnected = false;
        string name = "";
        lock (_gate)
        {
            wasCurrent = ReferenceEquals(_session, s);
            // Another session has already begun, so this cleanup must leave its state alone.
            stale = !wasCurrent && _session is not null;
            if (wasCurrent)
            {
                wasConnected = State == RemoteControllerState.Connected;
                name = PeerName;
                _session = null;
                // Resets under _gate; Changed is raised only after the lock is released.
                ResetLocked(err);
            }
        }
        if (!wasCurrent)
        {
            if (stale)
                _log.Info("remote-link", "a finished session's late cleanup ran after a newer session began: nothing to reset");
            return;
        }
        if (wasConnected) _log.Info("remote-link", "connection to \"" + name + "\" ended");
        Changed?.Invoke();
    }

    /// <summary>
    /// Caller holds _gate. Cancelling every waiter makes each pending SendAsync return null.
    /// </summary>
    private void ResetLocked(string? err)
    {
        Bundle.LinkClosed();
        lock (_pending) { foreach (var p in _pending.Values) p.TrySetCanceled(); _pending.Clear(); }
        Characters = Array.Empty<string>();
        Squads = Array.Empty<RosterSquad>();
        LastThumbnails.Clear();
        LatencyMs = null;
        PeerName = "";
        PeerFingerprint = "";
        LastErrorKey = err;
        State = RemoteControllerState.Idle;
    }

    /// <summary>
    /// One link session's moving parts, so ending it can never clear a NEWER session's
    /// state: EndAsync tears down by instance.
    /// </summary>
    private sealed class Session
    {
        /// <summary>
        /// Null only for sessions created by the test seams.
        /// </summary>
        public readonly RemoteLinkClient? Client;
        public readonly CancellationTokenSource Cts;
        public Session(RemoteLinkClient? client, CancellationTokenSource cts) { Client = client; Cts = cts; }
    }

    /// <summary>
    /// Every name this controller sends passes through RemoteLinkDisplayName.Safe.
    /// </summary>
    private static string SafeName(string n) => RemoteLinkDisplayName.Safe(n);
}
