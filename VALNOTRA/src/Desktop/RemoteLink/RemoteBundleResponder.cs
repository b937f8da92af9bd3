using System;
using System.Threading;
using System.Threading.Tasks;
using VALNOTRA.RemoteLink.Protocol;

namespace VALNOTRA.Desktop.RemoteLink;

/// <summary>
/// The computer that holds the data answering a bundle request.
///
/// <para>When the requesting computer is not trusted, the ask is the whole point: until the
/// answer comes back no bundle exists, and one that does not leave is neither built nor sized.
/// <see cref="IsBusy"/> is held across that wait, so a second request cannot stack behind an open
/// prompt.</para>
/// </summary>
public sealed class RemoteBundleResponder
{
    /// <summary>
    /// The size is checked against this before the header goes out. 8 * 1024 * 1024 is 8,388,608
    /// bytes.
    /// </summary>
    private const int MaxBundleBytes = Limits.MaxBundleBytes;

    /// <summary>Ask the human, and wait for an answer. Null is a decline.</summary>
    public delegate Task<byte[]?> AskFn(string peer, CancellationToken ct);

    private readonly Func<bool> _established;
    private readonly Func<bool> _peerTrusted;
    private readonly Func<string> _peerName;
    private readonly AskFn _ask;
    private readonly Func<CancellationToken, Task<byte[]>> _buildTrusted;
    private readonly Action<string> _log;
    private readonly TimeSpan _askTimeout;
    private readonly TimeSpan _chunkDelay;
    private int _busy;

    public RemoteBundleResponder(
        Func<bool> established,
        Func<bool> peerTrusted,
        Func<string> peerName,
        AskFn ask,
        Func<CancellationToken, Task<byte[]>> buildTrusted,
        Action<string> log,
        TimeSpan? askTimeout = null,
        TimeSpan? chunkDelay = null)
    {
        _established = established;
        _peerTrusted = peerTrusted;
        _peerName = peerName;
        _ask = ask;
        _buildTrusted = buildTrusted;
        _log = log;
        // The default 60 s ask is shorter than the requester's default 65 s answer wait. That
        // gives a Timeout reply time to arrive before the requester gives up on its own.
        _askTimeout = askTimeout ?? TimeSpan.FromSeconds(60);
        // Zero or a negative value sends the parts back to back with no pause.
        _chunkDelay = chunkDelay ?? TimeSpan.FromMilliseconds(30);
    }

    /// <summary>
    /// A bundle has been sent: the peer, its size in bytes, and whether that peer is trusted.
    /// Raised on a thread-pool thread once the last part is written.
    /// </summary>
    public event Action<string, int, bool>? Sent;

    /// <summary>The peer name, raised on the thread-pool thread before the human is asked.</summary>
    public event Action<string>? Asking;

    /// <summary>The peer name and why no bundle was sent — "declined" or "timed out".</summary>
    public event Action<string, string>? Ended;

    /// <summary>True while a bundle is being built, asked about or transferred.</summary>
    public bool IsBusy => Volatile.Read(ref _busy) == 1;

    // Null when the request was taken; its answer is sent later on its own.
    public CommandResult? Handle(Command c, Func<LinkMessage, CancellationToken, Task> send, CancellationToken ct)
    {
        var v = CommandValidator.Validate(c);
        // The id is clamped at zero, so a refusal never echoes a negative id.
        if (!v.Ok || c.Kind != CommandKind.RequestBundle)
            return new CommandResult { Id = Math.Max(0, c?.Id ?? 0), Ok = false,
                Message = "refused: " + (v.Ok ? "wrong kind" : v.Error) };
        if (!_established())
        {
            _log("bundle request refused: link not established");
            return new CommandResult { Id = c.Id, Ok = false, Message = "refused: not established" };
        }
        // The flag is taken atomically here and released only in RunAsync's finally, so only one
        // request runs at a time. A request refused before this line never touches the flag.
        if (Interlocked.CompareExchange(ref _busy, 1, 0) != 0)
        {
            _log("bundle request refused: another request is open");
            return new CommandResult { Id = c.Id, Ok = false, Message = "refused: busy" };
        }
        // This does not await, so the caller is not held for the prompt or the transfer. RunAsync
        // catches every exception, so none goes unobserved.
        _ = Task.Run(() => RunAsync(c.Id, send, ct));
        return null;
    }

    /// <summary>
    /// Every way out, including exceptions and cancellation, clears the busy flag in the finally
    /// block.
    /// </summary>
    private async Task RunAsync(int id, Func<LinkMessage, CancellationToken, Task> send, CancellationToken ct)
    {
        // The name is read once, so logs and events name the same peer even if the name changes
        // during the wait.
        var peer = _peerName();
        try
        {
            // Trust is also read once. A change in trust while the human is being asked does not
            // affect this request.
            var trusted = _peerTrusted();
            _log($"bundle requested by \"{peer}\" (trusted={trusted})");
            byte[]? bytes;
            if (trusted)
                bytes = await _buildTrusted(ct).ConfigureAwait(false);
            else
            {
                // The wait is finite and shorter than the requester's: a human who stepped away is
                // not a reason to hold a busy flag forever or make the asker guess.
                using var askCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                askCts.CancelAfter(_askTimeout);
                Asking?.Invoke(peer);
                // Only the ask timeout is turned into a Timeout reply. Cancellation of ct itself
                // falls through to the outer catch, and no reply is sent.
                try { bytes = await _ask(peer, askCts.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    _log($"bundle request from \"{peer}\" timed out: nothing sent");
                    Ended?.Invoke(peer, "timed out");
                    // The reply goes out only while linked. A send on an ended link would land in
                    // the generic catch instead.
                    if (_established())
                        await send(new BundleResult { Id = id, State = BundleState.TimedOut }, ct).ConfigureAwait(false);
                    return;
                }
                if (bytes is null)
                {
                    _log($"bundle request from \"{peer}\" declined: nothing sent");
                    Ended?.Invoke(peer, "declined");
                    if (_established())
                        await send(new BundleResult { Id = id, State = BundleState.Declined }, ct).ConfigureAwait(false);
                    return;
                }
            }
            // A transfer started on a link that has since ended only spins on sends that fail.
            if (!_established()) { _log("bundle not sent: the link ended"); return; }
            // Re-checked before the header, not only by the assembler at the far end, because
            // by then the header has already admitted the size.
            if (bytes.Length < 1 || bytes.Length > MaxBundleBytes)
            {
                _log($"bundle not sent: {bytes.Length} bytes is outside 1..{MaxBundleBytes}");
                await send(new CommandResult { Id = id, Ok = false,
                    Message = "refused: bundle too large" }, ct).ConfigureAwait(false);
                return;
            }
            // The size, the part count and the hash go out before any part, so the far side can
            // check each part and then the whole.
            await send(new BundleResult
            {
                Id = id, State = BundleState.Allowed, Size = bytes.Length,
                Chunks = BundleTransfer.ChunkCount(bytes.Length), Sha256 = BundleTransfer.Hash(bytes),
                Trusted = trusted,
            }, ct).ConfigureAwait(false);
            foreach (var chunk in BundleTransfer.Split(id, bytes))
            {
                // Checked per part: the link can end in the middle of a transfer, and a loop of
                // sends that each fail would otherwise run out the clock before noticing.
                if (!_established()) { _log("bundle transfer stopped: the link ended"); return; }
                await send(chunk, ct).ConfigureAwait(false);
                // A cancellation during the pause ends the transfer through the outer catch, and
                // Sent is not raised.
                if (_chunkDelay > TimeSpan.Zero) await Task.Delay(_chunkDelay, ct).ConfigureAwait(false);
            }
            _log($"bundle sent to \"{peer}\": {bytes.Length} bytes, trusted={trusted}");
            // This is raised only after every part has been handed to send.
            Sent?.Invoke(peer, bytes.Length, trusted);
        }
        catch (OperationCanceledException) { /* the link ended mid-transfer, or the peer moved on */ }
        catch (Exception ex) { _log($"bundle request failed: {ex.GetType().Name}"); }
        finally { Volatile.Write(ref _busy, 0); }
    }
}
