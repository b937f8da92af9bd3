using VALNOTRA.Desktop.Services;
using VALNOTRA.RemoteLink.Protocol;

namespace VALNOTRA.Desktop.RemoteLink;

/// <summary>
/// Recipient side of a remote link. It issues a pairing code, asks the user before a
/// one-time peer may connect, and runs the session. It also keeps this computer
/// reachable for computers that are trusted to control it.
///
/// Commands are executed through <see cref="RemoteCommandExecutor"/>. Roster names and
/// thumbnail ids are filtered through <see cref="TextRules"/> before they are sent.
/// </summary>
public sealed class RemoteLinkService
{
    public const string LogArea = "remote-link";

    private readonly Func<RemoteLinkSettings> _settings;
    private readonly IRemoteLinkActions _actions;
    private readonly RemoteCommandExecutor _exec;
    private readonly DesktopLogger _log;
    private readonly TimeSpan _approvalTimeout;
    private readonly TimeSpan _thumbInterval;
    private readonly RemoteTrustStore? _trust;
    private readonly Func<LinkIdentity>? _identity;
    private CancellationTokenSource? _cts;
    private RemoteLinkClient? _client;
    private Task? _run;
    private readonly RemoteBundleResponder _bundle;
    private readonly TimeSpan _handshakeTimeout;
    private bool _offeredTrust;
    private DateTime _codeIssuedUtc;
    private CancellationTokenSource? _presenceCts;
    private Task? _presenceLoop;
    private RemoteLinkClient? _presenceClient;
    private readonly object _gate = new();

    public string PeerFingerprint { get; private set; } = "";
    public string PeerName { get; private set; } = "";
    public string PeerIp { get; private set; } = "";
    public string PeerCountry { get; private set; } = "";

    public string LastCommand { get; private set; } = "";
    private readonly List<RemoteActivity> _recent = [];

    /// <summary>
    /// True while a presence connection is registered with the relay.
    /// </summary>
    public bool IsReachable { get; private set; }

    /// <summary>Set before StartCodeAsync. Asks the user and builds the bundle.</summary>
    public RemoteBundleResponder.AskFn? AskBundle { get; set; }
    public Func<CancellationToken, Task<byte[]>>? BuildBundle { get; set; }

    /// <summary>A bundle was sent: peer name, size in bytes, and whether the peer is trusted.</summary>
    public event Action<string, int, bool>? BundleSent;

    /// <summary>A bundle was requested: just before we ask for approval. Not a result
    /// yet (the user may decline or stay silent). Lets the tray show "preparing".</summary>
    public event Action<string>? BundleAsking;

    /// <summary>
    /// An empty fingerprint never counts as trusted.
    /// </summary>
    private bool IsPeerTrusted() => PeerFingerprint.Length > 0
        && _trust?.ControllerKeyFor(PeerFingerprint) is not null;

    public RemoteLinkService(Func<RemoteLinkSettings> settings, IRemoteLinkActions actions,
        DesktopLogger? log = null, TimeSpan? approvalTimeout = null, TimeSpan? thumbnailInterval = null,
        RemoteTrustStore? trust = null, Func<LinkIdentity>? identity = null,
        TimeSpan? trustHandshakeTimeout = null)
    {
        _settings = settings;
        _actions = actions;
        _exec = new RemoteCommandExecutor(actions);
        _log = log ?? DesktopLog.Default;
        _approvalTimeout = approvalTimeout ?? TimeSpan.FromSeconds(60);
        _thumbInterval = thumbnailInterval ?? TimeSpan.FromSeconds(2);
        _trust = trust;
        _identity = identity;
        _handshakeTimeout = trustHandshakeTimeout ?? TimeSpan.FromSeconds(10);
        if (_trust is not null)
            _trust.Removed += OnTrustRemoved;

        _bundle = new RemoteBundleResponder(
            established: () => State == RemoteLinkState.Connected,
            peerTrusted: IsPeerTrusted,
            peerName: () => PeerName,
            // Without a wired asker nothing is ever sent (fail-closed).
            ask: (peer, ct) => AskBundle is null
                ? Task.FromResult<byte[]?>(null) : AskBundle(peer, ct),
            buildTrusted: ct => BuildBundle is null
                ? throw new InvalidOperationException("no bundle builder") : BuildBundle(ct),
            log: m => _log.Info(LogArea, m));
        _bundle.Sent += (peer, size, trusted) =>
        {
            NoteBundleOutcome(peer, "sent");
            BundleSent?.Invoke(peer, size, trusted);
        };
        _bundle.Ended += (peer, outcome) => NoteBundleOutcome(peer, outcome);
        _bundle.Asking += peer => BundleAsking?.Invoke(peer);
    }

    public RemoteLinkState State { get; private set; } = RemoteLinkState.Idle;
    /// <summary>Shown to the user. Null unless State == WaitingForCode.</summary>
    public string? Code { get; private set; }
    public DateTime? CodeExpiresUtc { get; private set; }
    public DateTime? ConnectedSinceUtc { get; private set; }
    /// <summary>A localization key for the last failure, or null.</summary>
    public string? LastErrorKey { get; private set; }

    public event Action? Changed;

    /// <summary>
    /// The newest link events, for Help: connected, denied (with the reason), trusted,
    /// ended, and commands with their outcome. At most 30 entries.
    /// </summary>
    public IReadOnlyList<RemoteActivity> Recent
    {
        // Returns a copy taken under the lock, so callers never see the list change.
        get { lock (_recent) return _recent.ToList(); }
    }

    private void Note(string kind, string peer, string detail = "", string outcome = "")
    {
        // Note() takes _recent's lock; never from a listener that may call back in.
        lock (_recent)
        {
            _recent.Add(new(DateTime.UtcNow, kind, peer, detail, outcome));
            // At most 30 entries; the oldest one is dropped first.
            if (_recent.Count > 30) _recent.RemoveAt(0);
        }
    }

    /// <summary>
    /// The bundle request finished: record how and raise <see cref="Changed"/>.
    /// </summary>
    internal void NoteBundleOutcome(string peer, string outcome)
    {
        LastCommand = "requestBundle (" + outcome + ")";
        Note("command", peer, "requestBundle", outcome);
        Changed?.Invoke();
    }

    /// <summary>
    /// Who connected and what permissions they ask for. Wired by the tray to show a
    /// dialog naming the person. Returns false on timeout or if nobody is listening;
    /// defaulting to "no" is the safe choice when we cannot reach a human.
    /// </summary>
    public Func<RemoteAskInfo, CancellationToken, Task<bool>>? AskApproval { get; set; }

    private void Set(RemoteLinkState s) { State = s; Changed?.Invoke(); }

    /// <summary>Starts a pairing: fills Code/CodeExpiresUtc once the link answers.</summary>
    public async Task<string?> StartCodeAsync()
    {
        var settings = _settings();
        // The relay address is checked before the gate, so a missing relay leaves the state
        // unchanged.
        if (string.IsNullOrWhiteSpace(settings.RelayUrl) ||
            !Uri.TryCreate(settings.RelayUrl, UriKind.Absolute, out var uri))
            return "RemoteLink_ErrNoRelay";

        lock (_gate)
        {
            // Any state but Idle, including a trusted session, refuses a new code.
            if (State != RemoteLinkState.Idle)
            {
                _log.Info(LogArea, "code request refused: busy");
                return "RemoteLink_ErrBusy";
            }
            State = RemoteLinkState.WaitingForCode;
        }
        LastErrorKey = null;
        Code = null;

        var cts = _cts = new CancellationTokenSource();
        var client = _client = new RemoteLinkClient(uri, LinkRole.Remote, SafeName(settings.ComputerName));
        try
        {
            await client.ConnectAsync(cts.Token).ConfigureAwait(false);
            var issued = await client.RequestLinkAsync(cts.Token).ConfigureAwait(false);
            _codeIssuedUtc = DateTime.UtcNow;
            Code = issued.Code;
            // Expiry is counted from the moment the relay answered. ExpiresInSeconds = 300 gives
            // five minutes after _codeIssuedUtc.
            CodeExpiresUtc = _codeIssuedUtc.AddSeconds(issued.ExpiresInSeconds);
            _log.Info(LogArea, $"code issued, valid {issued.ExpiresInSeconds} s");
            Changed?.Invoke();
        }
        catch (Exception ex)
        {
            var (key, detail) = ClassifyStartFailure(ex);
            _log.Warn(LogArea, "code request failed: " + detail);
            // FinishAsync returns the service to Idle and stores the key as LastErrorKey.
            await FinishAsync(key).ConfigureAwait(false);
            return key;
        }

        // Waiting for the peer runs in the background, so this returns as soon as the code is
        // shown.
        _run = Task.Run(() => RunAsync(client, cts.Token));
        return null;
    }

    /// <summary>
    /// Ends a paired (or still-waiting) session by our own decision. The reason is
    /// passed to the peer when the link is closed.
    /// </summary>
    public async Task DisconnectAsync(string reason = "user-disconnect")
    {
        _log.Info(LogArea, "disconnect requested by this computer");
        // The link is closed before cancelling so the reason can still reach the peer.
        if (_client is { } c)
            await c.CloseAsync(reason).ConfigureAwait(false);
        _cts?.Cancel();
        if (_run is { } run)
        {
            try { await run.ConfigureAwait(false); } catch { }
        }
        // RunAsync's finally normally resets the state already. This call covers the case where no
        // run task was started.
        if (State != RemoteLinkState.Idle)
            await FinishAsync(null).ConfigureAwait(false);
    }

    private async Task RunAsync(RemoteLinkClient client, CancellationToken ct)
    {
        string? err = null;
        try
        {
            Paired paired;
            try { paired = await client.WaitForPairedAsync(ct).ConfigureAwait(false); }
            catch (RemoteLinkProtocolException) { err = "RemoteLink_ErrExpired"; return; }

            PeerName = paired.PeerName;
            PeerIp = paired.PeerIp ?? "";
            PeerCountry = paired.PeerCountry ?? "";
            Code = null;
            var ask = new RemoteAskInfo(paired.PeerName, paired.PeerIp ?? "",
                paired.PeerCountry ?? "", Math.Max(0, (int)(DateTime.UtcNow - _codeIssuedUtc).TotalSeconds));
            var settings = _settings();
            // A one-time peer is never trusted at this point, so trusted is always logged as
            // False.
            _log.Info(LogArea, $"connection requested by \"{PeerName}\" from {(ask.Ip.Length == 0 ? "unknown address" : ask.Ip)} ({(ask.Country.Length == 0 ? "unknown country" : ask.Country)}), {ask.CodeAgeSeconds} s after the code was created (without-asking={settings.AllowWithoutAsking}, trusted={false})");

            // The trusted argument is false because this path only serves code-paired peers.
            if (RemoteApprovalRule.NeedsPrompt(settings.AllowWithoutAsking, false))
            {
                Set(RemoteLinkState.AwaitingApproval);
                await client.SendAsync(new ApprovalRequired(), ct).ConfigureAwait(false);
                using var askCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                askCts.CancelAfter(_approvalTimeout);
                var allow = false; var why = "denied";
                // WaitAsync enforces the timeout even if the handler ignores its token. With no
                // handler wired, allow stays false.
                try { allow = AskApproval is not null && await AskApproval(ask, askCts.Token).WaitAsync(askCts.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) { why = ct.IsCancellationRequested ? "cancelled" : "timeout"; }

                if (!allow)
                {
                    _log.Info(LogArea, $"connection from \"{PeerName}\" denied ({why})");
                    Note("denied", PeerName, why);
                    // Sent with CancellationToken.None so the denial is still tried when ct is
                    // already cancelled.
                    await client.SendAsync(new Denied { Reason = why }, CancellationToken.None).ConfigureAwait(false);
                    await client.CloseAsync("denied").ConfigureAwait(false);
                    // Only a timeout leaves an error key. An explicit denial or a cancellation
                    // returns to Idle with no error.
                    err = why == "timeout" ? "RemoteLink_ErrTimedOut" : null;
                    return;
                }
            }

            await SessionAsync(client, ask.Trust, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            _log.Warn(LogArea, "link ended with an error: " + ex.GetType().Name);
            err = "RemoteLink_ErrGeneric";
        }
        finally
        {
            await FinishAsync(err).ConfigureAwait(false);
        }
    }

    private async Task SessionAsync(RemoteLinkClient client, bool offerTrust, CancellationToken ct)
    {
        await client.SendAsync(new Approved(), ct).ConfigureAwait(false);
        ConnectedSinceUtc = DateTime.UtcNow;
        LastCommand = "";
        _log.Info(LogArea, "connection from \"" + PeerName + "\" allowed" + (PeerFingerprint.Length > 0 ? " (trusted computer, no popup)" : ""));
        Note("connected", PeerName);
        Set(RemoteLinkState.Connected);

        // Trust upgrade: only when asked for, with a trust store and a long-term key,
        // and for a peer we do not already trust. The offer carries our long-term key;
        // the key the peer answers with is pinned when its TrustAccept arrives.
        _offeredTrust = false;
        // An empty PeerFingerprint means the peer is not yet trusted. A one-time link only sets it
        // after a TrustAccept.
        if (offerTrust && _trust is not null && _identity is not null && PeerFingerprint.Length == 0)
        {
            _offeredTrust = true;
            await client.SendAsync(new TrustOffer { PublicKey = _identity().PublicKey, Name = SafeName(_settings().ComputerName) }, ct).ConfigureAwait(false);
            _log.Info(LogArea, "trust offered to \"" + PeerName + "\"");
        }
        await SendRosterAsync(client, ct).ConfigureAwait(false);

        using var thumbs = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The thumbnail loop has its own linked token, so it can be stopped when the receive loop
        // returns on Bye even though ct is not cancelled.
        var thumbTask = Task.Run(() => ThumbnailLoopAsync(client, thumbs.Token));
        try
        {
            await ReceiveLoopAsync(client, ct).ConfigureAwait(false);
        }
        finally
        {
            // Cancelled and awaited so no thumbnail is sent after the session has ended.
            thumbs.Cancel();
            try { await thumbTask.ConfigureAwait(false); } catch { }
        }
    }

    private async Task ReceiveLoopAsync(RemoteLinkClient client, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            LinkMessage? msg;
            try { msg = await client.ReceiveAsync(ct).ConfigureAwait(false); }
            catch (RemoteLinkProtocolException ex)
            {
                _log.Warn(LogArea, "invalid frame dropped: " + ex.Message);
                // A bad frame is logged and skipped; it does not end the session.
                continue;
            }
            // A closed connection or a Bye ends the session normally, and FinishAsync receives a
            // null error.
            if (msg is null || msg is Bye) return;

            // A bundle request is handled by the responder; every other command is
            // a one-shot command.
            if (msg is Command cmd && cmd.Kind == global::VALNOTRA.RemoteLink.Protocol.CommandKind.RequestBundle)
            {
                var refusal = _bundle.Handle(cmd, (m, t) => client.SendAsync(m, t), ct);
                _log.Info(LogArea, "command kind=requestBundle outcome=" + (refusal is null ? "accepted" : "refused"));
                if (refusal is not null)
                {
                    // A refused request raises no responder event, so record it here.
                    LastCommand = "requestBundle (refused)";
                    Note("command", PeerName, "requestBundle", "refused");
                }
                // Raised both for accepted and for refused bundle requests.
                Changed?.Invoke();
                if (refusal is not null)
                {
                    await client.SendAsync(refusal, ct).ConfigureAwait(false);
                }
                continue;
            }

            if (msg is Command c)
            {
                var (result, outcome) = await _exec.ExecuteAsync(c).ConfigureAwait(false);
                // Unknown kind values are recorded as "invalid" rather than as a raw number.
                var kind = global::System.Enum.IsDefined(c.Kind) ? WireCodec.KindName(c.Kind) : "invalid";
                _log.Info(LogArea, $"command kind={kind} outcome={outcome}");
                LastCommand = kind + " (" + outcome + ")";
                Note("command", PeerName, kind, outcome);
                Changed?.Invoke();
                await client.SendAsync(result, ct).ConfigureAwait(false);
            }
            else if (msg is TrustAccept acc && _offeredTrust && _trust is not null)
            {
                // We offered trust on this one-time link; now pin the key they sent.
                _offeredTrust = false;
                var pinned = _trust.Upsert(acc.Name, acc.PublicKey, "controlled-by");
                if (pinned is not null)
                {
                    PeerFingerprint = pinned;
                    _log.Info(LogArea, "\"" + acc.Name + "\" is now a trusted computer (it controls this computer)");
                    Note("trusted", acc.Name);
                    Changed?.Invoke();
                }
                // A controller may exist now: let the presence loop re-check at once.
                WakePresence();
            }
            else if (msg is not Pong)
            {
                _log.Warn(LogArea, "unexpected message dropped: " + msg.GetType().Name);
            }
        }
    }

    private async Task SendRosterAsync(RemoteLinkClient client, CancellationToken ct)
    {
        var roster = _actions.GetRoster();
        var r = new Roster
        {
            Characters = roster.Characters.Where(TextRules.IsName).Take(Limits.MaxRosterEntries).ToList()
        };
        foreach (var (name, members) in roster.Squads.Take(Limits.MaxRosterEntries))
        {
            if (!TextRules.IsName(name)) continue;
            r.Squads.Add(new RosterSquad
            {
                Name = name,
                Members = members.Where(TextRules.IsName).Take(Limits.MaxSquadMembers).ToList()
            });
        }
        await client.SendAsync(r, ct).ConfigureAwait(false);
    }

    private async Task ThumbnailLoopAsync(RemoteLinkClient client, CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // The delay comes first, so the first thumbnails arrive one interval (2 s by
                // default) after the roster.
                await Task.Delay(_thumbInterval, ct).ConfigureAwait(false);
                foreach (var (session, jpeg) in _actions.Thumbnails())
                {
                    // Thumbnails over 262144 bytes (256 KiB) and sessions with an invalid id are
                    // skipped without notice.
                    if (!TextRules.IsId(session) || jpeg.Length > Limits.MaxThumbnailJpegBytes) continue;
                    await client.SendAsync(new Thumbnail { Session = session, Jpeg = jpeg }, ct).ConfigureAwait(false);
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { _log.Warn(LogArea, "thumbnails stopped: " + ex.GetType().Name); }
    }

    // ---- trusted reachability -----------------------------------------------

    /// <summary>Updates IsReachable and raises Changed when it flips.</summary>
    private void SetReachable(bool v)
    {
        // Changed is raised only when the value actually flips.
        if (IsReachable == v) return;
        IsReachable = v;
        Changed?.Invoke();
    }

    /// <summary>
    /// Start the reachability loop. No-op without a trust store or a wired long-term
    /// key. The loop only keeps a presence connection while at least one computer is
    /// trusted to control this one, so an unpaired install never dials the relay.
    /// </summary>
    public void StartPresence()
    {
        lock (_gate)
        {
            // Calling this again while a loop exists does nothing.
            if (_presenceLoop is not null || _trust is null || _identity is null) return;
            _presenceCts = new CancellationTokenSource();
            var ct = _presenceCts.Token;
            _presenceLoop = Task.Run(() => PresenceLoopAsync(ct));
        }
    }

    public async Task StopPresenceAsync()
    {
        Task? loop;
        CancellationTokenSource? cts;
        // The fields are swapped out under the lock, so only one caller stops the loop, and
        // StartPresence can start a new one afterwards.
        lock (_gate) { loop = _presenceLoop; cts = _presenceCts; _presenceLoop = null; _presenceCts = null; }
        if (cts is null) return;
        var c = _presenceClient;
        // The presence connection is closed before cancelling so the relay receives the "stopped"
        // reason.
        if (c is not null) await c.CloseAsync("stopped").ConfigureAwait(false);
        cts.Cancel();
        if (loop is not null) { try { await loop.ConfigureAwait(false); } catch { } }
    }

    private readonly SemaphoreSlim _presenceWake = new(0, int.MaxValue);

    /// <summary>
    /// Pulse the loop so it re-reads state while it is waiting for a controller or a
    /// relay address, instead of waiting out its 5 s poll.
    /// </summary>
    private void WakePresence()
    {
        // Release throws only when the count is already int.MaxValue, and then a wake is pending
        // anyway.
        try { _presenceWake.Release(); } catch (SemaphoreFullException) { }
    }

    private async Task PresenceLoopAsync(CancellationToken ct)
    {
        int fails = 0;
        while (!ct.IsCancellationRequested)
        {
            var settings = _settings();
            // StartPresence starts this loop only when _trust and _identity are set.
            if (!_trust!.HasControllers || string.IsNullOrWhiteSpace(settings.RelayUrl)
                || !Uri.TryCreate(settings.RelayUrl, UriKind.Absolute, out var uri))
            {
                // The wait ends after 5 s, or early on WakePresence. Each pending release causes
                // one early re-check.
                try { await _presenceWake.WaitAsync(TimeSpan.FromSeconds(5), ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
                continue;
            }

            var client = new RemoteLinkClient(uri, LinkRole.Remote, SafeName(settings.ComputerName));
            _presenceClient = client;
            var registered = false;
            var paired = false;
            try
            {
                try
                {
                    await client.RegisterPresenceAsync(_identity!(), ct).ConfigureAwait(false);
                    registered = true;
                    fails = 0;
                    // No controller any more (possible between checks): drop the
                    // connection instead of holding it.
                    if (!_trust.HasControllers)
                    {
                        await client.CloseAsync("not-trusted").ConfigureAwait(false);
                        continue;
                    }
                    SetReachable(true);
                    _log.Info(LogArea, "reachable for trusted computers");
                    var pairing = await client.WaitForPairedAsync(ct).ConfigureAwait(false);
                    paired = true;
                    // After pairing, the connection belongs to the session. Clearing
                    // _presenceClient keeps StopPresenceAsync and OnTrustRemoved from closing it
                    // as a presence connection.
                    SetReachable(false);
                    _presenceClient = null;
                    await HandleTrustedAsync(client, pairing, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
                catch (Exception ex)
                {
                    // Failures after registering do not raise fails, so they get no backoff. A
                    // registered connection that drops while still eligible waits only the fixed 2
                    // s below.
                    if (!registered && _trust.HasControllers)
                    {
                        // Only the first failure of a streak is logged. A successful registration
                        // resets fails to 0, so the next streak logs once again.
                        if (fails++ == 0)
                            _log.Warn(LogArea, "presence failed, retrying: " + ((ex as RemoteLinkProtocolException)?.RelayCode ?? ex.GetType().Name));
                    }
                    else if (registered && !paired && _trust.HasControllers)
                    {
                        // A registered connection that ended while still eligible waits
                        // briefly before registering again.
                        try { await Task.Delay(TimeSpan.FromSeconds(2), ct).ConfigureAwait(false); }
                        catch (OperationCanceledException) { }
                    }
                }
            }
            finally
            {
                // Always runs, including after a trusted session. FinishAsync may already have
                // disposed this client, so dispose errors are ignored.
                SetReachable(false);
                if (_presenceClient == client) _presenceClient = null;
                try { await client.DisposeAsync().ConfigureAwait(false); } catch { }
            }

            if (fails > 0)
            {
                // Exponential backoff capped at 30 s. One failure waits 2 s, then 4, 8 and 16 s,
                // and from the fifth failure on min(30, 32) gives 30 s.
                var delay = TimeSpan.FromSeconds(Math.Min(30, 1 << Math.Min(fails, 5)));
                try { await Task.Delay(delay, ct).ConfigureAwait(false); } catch (OperationCanceledException) { break; }
            }
        }
    }

    private async Task HandleTrustedAsync(RemoteLinkClient client, Paired paired, CancellationToken outer)
    {
        // Only one remote session at a time.
        bool busy;
        // The check and the claim of the state happen together under _gate, the same lock
        // StartCodeAsync uses. A pairing code and a trusted peer therefore cannot both take the
        // single session. Changed is raised later, once the peer fields are filled.
        lock (_gate) { busy = State != RemoteLinkState.Idle; if (!busy) State = RemoteLinkState.AwaitingApproval; }
        if (busy)
        {
            _log.Info(LogArea, "trusted connection from \"" + paired.PeerName + "\" refused: busy with another connection");
            Note("denied", paired.PeerName, "busy");
            // The denial gets at most 2 s, so a stalled peer cannot hold up the presence loop.
            // Send errors are ignored.
            try { using var t = new CancellationTokenSource(2000);
                  await client.SendAsync(new Denied { Reason = "busy" }, t.Token).ConfigureAwait(false); } catch { }
            await client.CloseAsync("busy").ConfigureAwait(false);
            return;
        }

        LastErrorKey = null;
        Code = null;
        _client = client;
        // This token is linked to the presence token, so StopPresenceAsync also ends a running
        // trusted session.
        var cts = _cts = CancellationTokenSource.CreateLinkedTokenSource(outer);
        PeerName = paired.PeerName;
        PeerIp = paired.PeerIp ?? "";
        PeerCountry = paired.PeerCountry ?? "";
        Changed?.Invoke();
        // Awaited, so the presence loop stays here for the whole trusted session and does not
        // register again until it ends.
        await (_run = Task.Run(() => RunTrustedAsync(client, cts.Token))).ConfigureAwait(false);
    }

    private async Task RunTrustedAsync(RemoteLinkClient client, CancellationToken ct)
    {
        string? err = null;
        try
        {
            _log.Info(LogArea, $"trusted connection requested by \"{PeerName}\" from {(PeerIp.Length == 0 ? "unknown address" : PeerIp)} ({(PeerCountry.Length == 0 ? "unknown country" : PeerCountry)})");

            // Trust handshake against the stored controller keys, bounded by the
            // handshake timeout.
            TrustResult hs;
            using (var hsCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                hsCts.CancelAfter(_handshakeTimeout);
                try { hs = await TrustHandshake.ControlledAsync(client, _identity!(), fp => _trust!.ControllerKeyFor(fp), hsCts.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    hs = TrustResult.Fail("timeout");
                }
            }
            if (!hs.Ok)
            {
                _log.Info(LogArea, $"trusted connection from \"{PeerName}\" refused ({hs.Reason})");
                Note("denied", PeerName, hs.Reason);
                // Only "not-trusted" reaches the peer as given. Every other handshake reason is
                // sent as "refused".
                await client.CloseAsync(hs.Reason == "not-trusted" ? "not-trusted" : "refused").ConfigureAwait(false);
                return;
            }

            PeerFingerprint = hs.PeerFingerprint;
            // Updated only after the handshake succeeds.
            _trust!.Touch(hs.PeerFingerprint, "controlled-by", PeerName);

            var settings = _settings();
            // A trusted link never prompts; an approval rule that asks for a prompt
            // here is treated as an error.
            if (RemoteApprovalRule.NeedsPrompt(settings.AllowWithoutAsking, true))
                throw new InvalidOperationException("approval table");

            await SessionAsync(client, offerTrust: false, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            _log.Warn(LogArea, "trusted link ended with an error: " + ex.GetType().Name);
            err = "RemoteLink_ErrGeneric";
        }
        finally
        {
            await FinishAsync(err).ConfigureAwait(false);
        }
    }

    private void OnTrustRemoved(IReadOnlyCollection<string> fps)
    {
        // Revoked while connected as that computer: drop now.
        if (PeerFingerprint.Length > 0 && fps.Contains(PeerFingerprint) && State == RemoteLinkState.Connected && _trust?.ControllerKeyFor(PeerFingerprint) is null)
        {
            _log.Info(LogArea, "\"" + PeerName + "\" is no longer trusted: connection dropped");
            var c = _client;
            // Runs on the pool so the trust store's Removed handler never waits for the
            // disconnect. The send of Denied is capped at 2 s.
            _ = Task.Run(async () =>
            {
                if (c is not null)
                {
                    try { using var t = new CancellationTokenSource(2000);
                          await c.SendAsync(new Denied { Reason = "not-trusted" }, t.Token).ConfigureAwait(false); } catch { }
                }
                await DisconnectAsync("not-trusted").ConfigureAwait(false);
            });
        }
        // If that was the last computer allowed to control us, leave presence promptly.
        if (_trust is not null && !_trust.HasControllers && _presenceClient is { } pc)
            _ = pc.CloseAsync("not-trusted");
    }

    private async Task FinishAsync(string? errKey)
    {
        // State and peer name are captured before the reset so the "ended" entry still names the
        // peer.
        var was = State;
        var peer = PeerName;
        var c = _client;
        _client = null;
        if (c is not null)
        {
            try { await c.DisposeAsync().ConfigureAwait(false); } catch { }
        }
        Code = null;
        CodeExpiresUtc = null;
        ConnectedSinceUtc = null;
        PeerName = "";
        PeerIp = "";
        PeerCountry = "";
        PeerFingerprint = "";
        _offeredTrust = false;
        LastErrorKey = errKey;
        // Only a session that reached Connected records "ended"; denied or expired attempts do
        // not.
        if (was == RemoteLinkState.Connected)
        {
            _log.Info(LogArea, "connection with \"" + peer + "\" ended");
            Note("ended", peer);
        }
        // Set is called last so listeners see Idle together with the cleared fields.
        Set(RemoteLinkState.Idle);
    }

    internal static (string Key, string Detail) ClassifyStartFailure(Exception ex)
    {
        if (ex is RemoteLinkProtocolException &&
            ex.Message.StartsWith("refusing to send: ", StringComparison.Ordinal))
        {
            // The prefix "refusing to send: " is 18 characters long, so this slice keeps only the
            // refused name. For "refusing to send: Bob", name is "Bob".
            var name = ex.Message[18..];
            return ("RemoteLink_ErrNameBlocked",
                "outbound guard refused our own frame (" + name + ")");
        }

        return ("RemoteLink_ErrOffline", ex.GetType().Name);
    }

    private static string SafeName(string n) => RemoteLinkDisplayName.Safe(n);
}
