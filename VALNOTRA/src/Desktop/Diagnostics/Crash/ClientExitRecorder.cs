using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using VALNOTRA.Desktop.Services;
using VALNOTRA.Bradetro.Diagnostics;

namespace VALNOTRA.Desktop.Diagnostics.Crash;

/// <summary>
/// Turns an EQ2 client's death into a crash record. The client's pids are tracked with
/// the probe while they run, so that the exit code can still be read once the health
/// monitor reports the client gone.
///
/// The record is the same shape a sidecar writes (<see cref="YsCrashRecord"/>), goes
/// through the same <see cref="YsCrashStore"/> and uses the same fingerprint function.
/// A client that closed itself, an expected exit, and an exit code that is not abnormal
/// get no record.
/// </summary>
public sealed class ClientExitRecorder : IDisposable
{
    public const int DefaultTailLines = 40;
    public const uint ForcedExitCode = 0xFFFFFFFFu;

    private readonly IProcessExitProbe _probe;
    private readonly Func<string> _crashDir;
    private readonly string _payloadLogDir;
    private readonly string _version;
    private readonly Func<DateTime> _utcNow;
    private readonly int _tailLines;
    /// <summary>
    /// Keys are (pid, event time) of monitor events already acted on. The set itself is the lock
    /// for every access.
    /// </summary>
    private readonly HashSet<(int Pid, DateTime At)> _handled = new();

    public ClientExitRecorder(
        IProcessExitProbe probe,
        Func<string> crashDir,
        string payloadLogDir,
        string version,
        Func<DateTime> utcNow = null,
        int tailLines = DefaultTailLines)
    {
        _probe = probe;
        _crashDir = crashDir ?? YsCrashStore.DefaultDir;
        _payloadLogDir = payloadLogDir ?? "";
        _version = version ?? "";
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
        // A tail of zero or fewer lines is raised to one.
        _tailLines = Math.Max(1, tailLines);
    }

    /// <summary>One line of what the recorder did, for the log the user can read.</summary>
    public Action<string> Note { get; set; }

    /// <summary>The folder the crash dumps are pruned in; null means the disk.</summary>
    public IDumpFolder DumpFolder { get; set; }

    public static string DefaultPayloadLogDir()
    {
        // The payload log directory is the crash store's parent: the payload writes
        // VALNOTRA.Payload.<pid>.log into it.
        return Path.GetDirectoryName(YsCrashStore.DefaultDir()) ?? "";
    }

    /// <summary>
    /// Subscribes to the two events the whole feature rests on. <see cref="SessionRoster"/>
    /// supplies the client pids as they appear, and <see cref="SessionHealthMonitor"/> is
    /// where a client that is gone is already decided - so nothing here detects a death itself.
    /// </summary>
    public void Attach(SessionRoster roster, SessionHealthMonitor monitor)
    {
        // The fields are set before subscribing, so a handler that fires straight away sees both.
        _roster = roster;
        _monitor = monitor;
        monitor.Changed += OnMonitorChanged;
        roster.Refreshed += OnRosterRefreshed;
        // Run once here so that clients already running are tracked before the roster's first
        // Refreshed.
        OnRosterRefreshed();
    }

    private SessionRoster _roster;
    private SessionHealthMonitor _monitor;

    private void OnRosterRefreshed()
    {
        try
        {
            var r = _roster;
            if (r != null) Track(r.Entries.Select(e => e.Pid).ToList());
        }
        catch { /* best effort */ }
    }

    private void OnMonitorChanged()
    {
        try
        {
            var monitor = _monitor;
            if (monitor == null) return;
            // Materialised because it is walked twice below: once to mark events handled and once
            // to build the live set.
            var gone = monitor.Events
                .Where(e => e.Kind is SessionHealthKind.Closed
                    or SessionHealthKind.Lost)
                .ToList();
            // The monitor surfaces a decision as an event and does not drain it, so the
            // Changed event fires again for every notification after that. Only a pid not
            // already answered for is acted on, or the same crash record is written again.
            var fresh = new List<SessionHealthEvent>();
            lock (_handled)
            {
                foreach (var ev in gone)
                {
                    if (_handled.Add((ev.Pid, ev.AtUtc))) fresh.Add(ev);
                }
                // A client that comes back on the same pid has a new start time, so its
                // passing has to arm the next one. Keeping this set to what the monitor
                // still holds is what keeps that working and keeps the set bounded.
                var live = gone.Select(e => (e.Pid, e.AtUtc)).ToHashSet();
                _handled.RemoveWhere(k => !live.Contains(k));
            }

            // The handlers run outside the lock, so the store write and pruning never hold it.
            foreach (var ev in fresh)
            {
                // Abandoned is handled like an abnormal exit. Only the exit code decides whether
                // it gets a record.
                if (ev.Kind == SessionHealthKind.Closed) OnClosed(ev.Pid);
                else OnLost(ev.Pid, ev.Label);
            }
        }
        catch { /* best effort */ }
    }

    /// <summary>
    /// Hands the probe the client pids. The probe has to be attached to a process while
    /// it is alive for its exit code to be obtainable afterwards, and the monitor's event
    /// carries no exit code.
    /// </summary>
    public void Track(IEnumerable<int> pids)
    {
        foreach (int p in pids)
        {
            // Each pid is tried on its own, so one the probe rejects does not stop the rest.
            try { _probe.Track(p); } catch { /* best effort */ }
        }
    }

    /// <summary>The client closed itself, which is an exit and not a crash.</summary>
    public void OnClosed(int pid)
    {
        try
        {
            long? start = null;
            // Read before Release, while the probe still holds the pid. A null start is still
            // passed to TryConsume.
            try { start = _probe.StartTime(pid); } catch { }
            try { _probe.Release(pid); } catch { }
            // An expected exit noted for this client is used up here as well, so it does
            // not carry over to a later client on the same pid.
            ExpectedClientExits.TryConsume(pid, start, ExpectedClientExits.DirFor(_crashDir()), _utcNow().ToUniversalTime());
        }
        catch { /* observation only */ }
    }

    /// <summary>
    /// The client went without warning, or was ended. A record is written only for an
    /// abnormal exit code that was not an expected exit.
    /// </summary>
    /// <returns>The record path, or null if none was written.</returns>
    public string OnLost(int pid, string label = null)
    {
        try
        {
            uint? code;
            // The exit code and start time are both read before Release below. A probe that throws
            // gives an unknown code.
            try { code = _probe.TryGetExitCode(pid); }
            catch { code = null; }

            long? start = null;
            try { start = _probe.StartTime(pid); } catch { }
            _probe.Release(pid);

            // Expected, and not a crash - unless it ended with an abnormal code other than
            // the forced one.
            if (ExpectedClientExits.TryConsume(pid, start, ExpectedClientExits.DirFor(_crashDir()), _utcNow().ToUniversalTime())
                && !(code is { } expected && expected != ForcedExitCode && IsAbnormal(expected)))
            {
                // Reached for an expected exit whose code is unknown, forced, 0 or 1. An expected
                // exit ending in 0xC0000005 skips this and is recorded. TryConsume has used the
                // expectation up in both cases.
                try { Note?.Invoke($"client pid {pid} was stopped by GarteTro (exit code {(code is { } c ? Hex(c) : "unknown")}): no crash record"); }
                catch { }
                return null;
            }

            // An unknown code, or one that is not among the abnormal ones, is an exit, and
            // an exit is not a crash.
            if (code is not { } known || !IsAbnormal(known))
            {
                // Example: an unexpected exit with 0 or 1 stops here. 0xFFFFFFFF does not stop
                // here and is recorded as not fatal.
                try { Note?.Invoke($"client pid {pid} exited (code {(code is { } h ? Hex(h) : "unknown")}): no crash record"); }
                catch { }
                return null;
            }

            var rec = Build(pid, label, known);
            // Write can return null. The note then shows <not written>, pruning still runs, and
            // null is returned.
            var path = YsCrashStore.Write(_crashDir(), rec);
            try { Note?.Invoke($"crash record {path ?? "<not written>"} client pid {pid} exit {rec.ExitCode} fingerprint={rec.Fingerprint}"); }
            catch { }

            // The dumps the records point at are kept to a small ring. Done here and not
            // beside every Write caller, because this is the only call that stores a record.
            try
            {
                // Only dumps that were actually deleted are noted.
                foreach (var gone in CrashDumpRetention.Prune(_crashDir(), CrashDumpRetention.DefaultKeep, DumpFolder))
                {
                    Note?.Invoke("crash dump removed (newest " + CrashDumpRetention.DefaultKeep + " kept): " + Path.GetFileName(gone));
                }
            }
            catch { }

            return path;
        }
        catch { return null; }
    }

    /// <summary>
    /// Builds the record without touching the store. The tail is taken from the payload's
    /// own log, whose file name carries the client's pid.
    /// </summary>
    internal YsCrashRecord Build(int pid, string label, uint code)
    {
        // A missing or unreadable log gives an empty tail, so the record has no log lines and no
        // frames.
        string[] tail = TailOf(Path.Combine(_payloadLogDir, $"VALNOTRA.Payload.{pid}.log"), _tailLines);
        string exceptionType = LastExceptionType(tail);

        // The record's type is the exit code; an exception named in the tail goes into
        // the frames.
        string type = "client-exit:" + Hex(code);
        var rec = new YsCrashRecord
        {
            Kind = "client-exit",
            Source = "exit",
            Fatal = !(code == ForcedExitCode),
            Version = _version
        };
        // The "o" format under the invariant culture keeps the UTC marker and does not depend on
        // the user's locale.
        rec.TimeUtc = _utcNow().ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
        rec.Pid = pid;
        rec.Process = "EverQuest2";
        rec.ExceptionType = type;
        string subject = string.IsNullOrEmpty(label) ? "" : label + ": ";
        string verb = code == ForcedExitCode
            ? "was ended from outside GarteTro (exit code " + Hex(code) + ", a kill with -1); not a client crash"
            : "exited with " + Hex(code) + (ExitCodeName(code) is { } name ? " (" + name + ")" : "");
        rec.Message = subject + verb;
        rec.Stack = "";
        // At most one frame: the last exception type in the tail, or none.
        rec.Frames = exceptionType != null ? [exceptionType] : [];
        rec.ExitCode = Hex(code);
        rec.ExitCodeName = ExitCodeName(code);
        rec.LastLogLines = tail;
        // The fingerprint uses only type, frames and version, never the message or tail. Two
        // 0xC0000005 exits naming the same last exception therefore share a fingerprint.
        rec.Fingerprint = YsCrashFingerprint.Compute(type, rec.Frames, _version);
        return rec;
    }

    /// <summary>Whether an exit code counts as abnormal: anything but 0 and 1.</summary>
    public static bool IsAbnormal(uint code) => code != 0 && code != 1;

    public static string Hex(uint code) =>
        "0x" + code.ToString("X8", CultureInfo.InvariantCulture);

    /// <summary>Observation only; an unlisted code is still fully recorded by its value.</summary>
    public static string ExitCodeName(uint code) => code switch
    {
        0xC0000005 => "access violation",
        0xC00000FD => "stack overflow",
        0xC0000409 => "fail fast / stack buffer overrun",
        0xC0000374 => "heap corruption",
        0xC000001D => "illegal instruction",
        0xC0000094 => "integer divide by zero",
        0xC0000135 => "DLL not found",
        0xC0000142 => "DLL initialization failed",
        0xE0434352 => "unhandled .NET exception",
        0x80131506 => ".NET runtime fatal error",
        0x80000003 => "breakpoint",
        0x40010004 => "terminated by debugger",
        ForcedExitCode => "ended from outside (killed with exit code -1)",
        _ => null
    };

    /// <summary>The last fully-qualified exception type named in the tail.</summary>
    internal static string LastExceptionType(IReadOnlyList<string> tail)
    {
        // Scans from the newest line, so the latest exception wins. The type must carry a
        // namespace: "System.IO.IOException" matches, a bare "IOException" does not.
        for (int i = tail.Count - 1; i >= 0; i--)
        {
            var m = Regex.Match(tail[i], @"\b((?:[A-Za-z_][\w]*\.)+[A-Za-z_]\w*Exception)\b");
            if (m.Success) return m.Groups[1].Value;
        }
        return null;
    }

    internal static string[] TailOf(string path, int n)
    {
        try
        {
            if (!File.Exists(path)) return [];
            // Sharing ReadWrite and Delete lets the payload keep writing to the log, or remove it,
            // while it is read here.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // Only the end of the file; the payload's log is appended for its whole life
            // and the tail is all that matters.
            if (fs.Length > 64 * 1024) fs.Seek(-64 * 1024, SeekOrigin.End);
            using var sr = new StreamReader(fs, new UTF8Encoding(false), detectEncodingFromByteOrderMarks: true);
            // Empty lines are dropped, so blank lines never use up the tail's count.
            var all = sr.ReadToEnd()
                .Replace("\r", "")
                .Split('\n')
                .Where(l => l.Length > 0)
                .ToList();
            // fs.Length is still the whole file's size after Seek, so this is true exactly when
            // reading began mid-file.
            if (fs.Length > 64 * 1024 && all.Count > 0) all.RemoveAt(0); // first line may be partial
            // Example: 100 non-empty lines with n = 40 skips 60. Fewer than n lines returns them
            // all.
            return all.Skip(Math.Max(0, all.Count - n)).ToArray();
        }
        catch { return []; }
    }

    public void Dispose()
    {
        // Handlers are detached before the probe is disposed.
        try { if (_monitor != null) _monitor.Changed -= OnMonitorChanged; } catch { }
        try { if (_roster != null) _roster.Refreshed -= OnRosterRefreshed; } catch { }
        (_probe as IDisposable)?.Dispose();
    }
}
