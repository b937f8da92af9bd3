/*
 * Tracks one outgoing bundle request through its states. TryBegin opens it as Waiting with an
 * answer deadline. OnMessage moves it to Allowed when the other computer announces the bundle,
 * feeds each part to an assembler, and writes the file once all of them have arrived and checked
 * out. OnCommandResult, Tick and LinkClosed end it early. State changes happen under one lock,
 * while the log call and Changed run only after that lock is released; Tick has to be called
 * regularly, because it is the only place a passed deadline ends the request.
 */
using System;
using System.IO;
using System.Linq;
using VALNOTRA.RemoteLink.Protocol;

namespace VALNOTRA.Desktop.RemoteLink;

/// <summary>
/// The requesting side of bundle transfer. Holds the one outstanding request, the
/// offer the other computer approved, and the bundle when it arrives — and nothing else.
///
/// <para>The bundle is written to disk only after every part has arrived and checked out;
/// <see cref="SavedPath"/> is set only then, never before.</para>
/// </summary>
public sealed class RemoteBundleRequester
{
    /// <summary>
    /// Guards all mutable state below; every member that changes the request's state takes it.
    /// </summary>
    private readonly object _gate = new();
    private readonly Func<string> _saveDir;
    private readonly Func<DateTime> _now;
    private readonly Action<string> _log;
    private readonly TimeSpan _answerTimeout;
    private readonly TimeSpan _transferTimeout;
    /// <summary>
    /// Holds the answer deadline while Waiting and the transfer deadline once the bundle is
    /// announced, so each phase gets its own clock: with the defaults, 65 s to be answered, then
    /// 180 s from the announcement for every part.
    /// </summary>
    private DateTime _deadline;
    /// <summary>
    /// Non-null only while Allowed; each way the request ends clears it, so nothing further is
    /// assembled.
    /// </summary>
    private BundleAssembler? _asm;
    private BundleResult? _head;

    public string PeerName { get; private set; } = "";

    /// <summary>The file written, or empty. Set only once, after a full receive.</summary>
    public string SavedPath { get; private set; } = "";

    /// <summary>Why the last request failed.</summary>
    public string FailReason { get; private set; } = "";

    public RemoteBundleRequester(Func<string> saveDir, Action<string> log, Func<DateTime>? now = null,
        TimeSpan? answerTimeout = null, TimeSpan? transferTimeout = null)
    {
        _saveDir = saveDir;
        _log = log;
        _now = now ?? (() => DateTime.UtcNow);
        // Longer than the responder's default 60 s wait for its human, so a TimedOut answer from
        // that side normally arrives before this clock runs out.
        _answerTimeout = answerTimeout ?? TimeSpan.FromSeconds(65);
        _transferTimeout = transferTimeout ?? TimeSpan.FromSeconds(180);
    }

    public BundleState? State { get; private set; }
    public int RequestId { get; private set; }
    public int Size { get; private set; }
    public bool WasTrusted { get; private set; }

    /// <summary>Raised when the request's state has changed.</summary>
    public event Action? Changed;

    public bool IsWaiting { get { lock (_gate) return State is BundleState.Waiting or BundleState.Allowed; } }

    public int SecondsLeft
    {
        // Rounds up and never goes below zero: 2.3 s remaining shows 3, and an overdue deadline
        // shows 0. It is always 0 outside Waiting.
        get { lock (_gate) return State is BundleState.Waiting ? Math.Max(0, (int)Math.Ceiling((_deadline - _now()).TotalSeconds)) : 0; }
    }

    /// <summary>Returns true when a new request was taken; false if one is already open.</summary>
    public bool TryBegin(int id, string peerName)
    {
        lock (_gate)
        {
            // Only an open request blocks a new one; any finished outcome is replaced, and the
            // next line wipes the previous path, size and reason.
            if (State is BundleState.Waiting or BundleState.Allowed) return false;
            State = BundleState.Waiting; RequestId = id; PeerName = peerName;
            SavedPath = ""; Size = 0; WasTrusted = false; FailReason = ""; _asm = null; _head = null;
            _deadline = _now() + _answerTimeout;
        }
        _log($"bundle requested from \"{peerName}\"");
        Changed?.Invoke();
        return true;
    }

    public void Tick()
    {
        BundleState? fail = null;
        lock (_gate)
        {
            // Up to and including the deadline nothing happens; in a finished state fail stays
            // null, so no log line and no event.
            if (_now() <= _deadline) return;
            if (State is BundleState.Waiting) fail = State = BundleState.TimedOut;
            else if (State is BundleState.Allowed)
            {
                fail = State = BundleState.Failed; FailReason = "transfer timed out"; _asm = null;
            }
        }
        if (fail is not null)
        {
            _log("bundle request ended: " + (fail == BundleState.TimedOut ? "timed out" : FailReason));
            Changed?.Invoke();
        }
    }

    public void LinkClosed()
    {
        lock (_gate)
        {
            if (State is not (BundleState.Waiting or BundleState.Allowed)) return;
            State = BundleState.Failed; FailReason = "link ended"; _asm = null;
        }
        _log("bundle request ended: the link ended");
        Changed?.Invoke();
    }

    public void OnCommandResult(CommandResult r)
    {
        lock (_gate)
        {
            // A refusal counts only for the current id and only while Waiting; once the bundle is
            // announced, a late CommandResult is ignored.
            if (r.Id != RequestId || State is not BundleState.Waiting) return;
            State = BundleState.Failed; FailReason = r.Message;
        }
        _log("bundle request refused by the other computer: " + r.Message);
        Changed?.Invoke();
    }

    public void OnMessage(LinkMessage m)
    {
        string? note = null;
        lock (_gate)
        {
            switch (m)
            {
                case BundleResult r when r.Id == RequestId && State is BundleState.Waiting:
                    if (r.State == BundleState.Allowed)
                    {
                        _head = r; _asm = new BundleAssembler(r); State = BundleState.Allowed;
                        WasTrusted = r.Trusted; _deadline = _now() + _transferTimeout;
                        note = $"bundle announced: {r.Size} bytes in {r.Chunks} parts, asked computer trusts us={r.Trusted}";
                    }
                    else
                    {
                        // Any answer other than Allowed, such as Declined or TimedOut, becomes the
                        // final state as-is.
                        State = r.State; note = "bundle request ended: " + r.State;
                    }
                    break;
                case BundleChunk c when c.Id == RequestId && State is BundleState.Allowed:
                    if (_asm is null) return;
                    var why = _asm.Add(c);
                    if (why is not null) Fail("transfer rejected: " + why, ref note);
                    else if (_asm.AllReceived)
                    {
                        // Null bytes mean the assembled data failed the final check, with the
                        // reason in withheld, and nothing is written.
                        var bytes = _asm.Complete(out var withheld);
                        if (bytes is null) Fail("transfer rejected: " + withheld, ref note);
                        else
                        {
                            // Only here, after every part checked out: a denial or a dropped part
                            // must leave no file behind to be mistaken for a verified bundle.
                            try
                            {
                                var dir = _saveDir(); Directory.CreateDirectory(dir);
                                // Keeps only letters, digits, dash and underscore, so the name
                                // cannot add path separators: "Office PC/2" becomes "OfficePC2",
                                // and a name with nothing left falls back to "computer".
                                var name = new string(PeerName.Where(ch => char.IsLetterOrDigit(ch) || ch is '-' or '_').ToArray());
                                var path = Path.Combine(dir,
                                    $"GarteTro-remote-bundle-{(name.Length == 0 ? "computer" : name)}-{_now().ToLocalTime():yyyyMMdd-HHmmss}.zip");
                                File.WriteAllBytes(path, bytes);
                                // SavedPath and Received are set only after the write has
                                // succeeded.
                                SavedPath = path; Size = bytes.Length; State = BundleState.Received; _asm = null;
                                note = $"bundle received and saved: {bytes.Length} bytes";
                            }
                            catch (Exception ex) { Fail("could not save: " + ex.GetType().Name, ref note); }
                        }
                    }
                    break;
                default:
                    // Messages for another id, or arriving in the wrong state, leave without
                    // logging or raising Changed.
                    return;
            }
        }
        if (note is not null) _log(note);
        // Also raised for a part accepted mid-transfer with no note, so progress can be redrawn.
        Changed?.Invoke();
    }

    private void Fail(string reason, ref string? note)
    {
        // Runs under the caller's lock and only fills in note, so logging waits until the lock is
        // released.
        State = BundleState.Failed; FailReason = reason; _asm = null; note = "bundle " + reason;
    }
}
