using System.Text.RegularExpressions;
using VALNOTRA.Desktop.Localization;
using VALNOTRA.Desktop.Services;

namespace VALNOTRA.Desktop.Diagnostics.Logs;

/// <summary>Gives a client&apos;s section a name.</summary>
/// <remarks>
/// The roster is asked first; failing that, the name is read out of that client&apos;s payload
/// logs and kept, and failing that too, the client is named by its PID.
/// </remarks>
public sealed class LogPidNames
{
    /// <summary>The login line a client writes into its payload log.</summary>
    private static readonly Regex Login = new(
        @"Login: target character='(?<n>[^']+)'", RegexOptions.CultureInvariant);

    private readonly Func<int, string?> _roster;
    private readonly Func<string, string> _text;
    /// <summary>
    /// A null is cached too, so a client whose logs name nobody is not read again until Reset.
    /// </summary>
    private readonly Dictionary<int, string?> _fromLog = new();

    public LogPidNames(Func<int, string?> roster, Func<string, string> text)
    {
        _roster = roster;
        _text = text;
    }

    /// <summary>Forgets the names read out of the logs.</summary>
    public void Reset()
    {
        lock (_fromLog) _fromLog.Clear();
    }

    /// <summary>
    /// The character the process was signed in as, from the roster while it still answers for
    /// it and from its own payload logs once it does not.
    /// </summary>
    public string Label(int pid, IEnumerable<LogFile> files)
    {
        string? name = null;
        try
        {
            // The roster delegate may be null, which leaves the name null.
            name = _roster?.Invoke(pid);
        }
        catch
        {
            // A roster that fails is never enough to fail the whole pane over.
        }
        // A blank answer from the roster counts as no answer.
        if (!string.IsNullOrWhiteSpace(name)) return name;

        // The cache is shared; Reset clears it under the same lock.
        lock (_fromLog)
        {
            if (!_fromLog.TryGetValue(pid, out name))
                _fromLog[pid] = name = FromLogs(files.Where(f =>
                    f.Pid is int p && p == pid && f.Kind == LogKind.Payload));
        }
        // With no name from the roster or the logs, the client is labelled by its PID.
        return string.IsNullOrWhiteSpace(name) ? LocFormat.Text(_text, "Logs_ClientPidFmt", "Client (PID {0})", pid) : name;
    }

    /// <summary>A login out of a client&apos;s own payload logs, newest first.</summary>
    public static string? FromLogs(IEnumerable<LogFile> payloadLogs)
    {
        // Newest first, and the first of those that names anyone.
        foreach (LogFile f in payloadLogs.OrderByDescending(x => x.LastWriteLocal))
        {
            try
            {
                using FileStream stream = new FileStream(f.Path, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete);
                // Only what a single read of up to 256 KiB returns is searched; a login written
                // later in the file is not seen.
                var buf = new byte[256 * 1024];
                int n = stream.Read(buf, 0, buf.Length);
                Match m = Login.Match(System.Text.Encoding.UTF8.GetString(buf, 0, n));
                if (m.Success) return m.Groups["n"].Value;
            }
            catch
            {
                // The file may be gone or locked; try the next one.
            }
        }
        return null;
    }
}
