using System.Text.Json;

namespace VALNOTRA.Mcp;

/// <summary>One client this session launched: its process and the character
/// (login account) it was launched with. ZendeZa derives the window title as
/// the encoded, MDI-parented <c>{Character}@{Server} - …</c> a few seconds after
/// launch, so the name is what lets an observation callback carry it.</summary>
public sealed record LaunchedClient(int Pid, long StartedUnixMs, string Character);

/// <summary>
/// Every account or client this session launched. Owned launches are
/// recorded in canonical state under the session's state dir, and any read that could
/// name one fails closed when that state is unavailable. <c>session_stop</c> ends the
/// owned set even when its QA note is corrupt, and never stops any other instance.
/// </summary>
public sealed class SessionClients : ISessionOwnership
{
    /// <summary>
    /// Tolerance when matching a process's OS start time to a launch record's
    /// clock. Covers the gap between the tool's own millisecond timestamp and
    /// the OS start time, and stays far below the spacing between two instances
    /// started a few seconds apart.
    /// </summary>
    public const long ToleranceMs = 2000;

    private readonly QaSessionStore _store;

    public SessionClients(QaSessionStore store) => _store = store;

    /// <summary>Path the shipped launcher will write this tree's roster to. The
    /// directory is the canonical session state dir so the write and this read cannot
    /// drift apart.</summary>
    public string NewLaunchedFile()
    {
        var file = Path.Combine(_store.StateDir, $"launched-{Guid.NewGuid():N}.json");
        _store.AddLaunchedFile(file);
        return file;
    }

    /// <summary>Record a roster (written by this process instead of, or alongside,
    /// the shipped launcher), so the lifecycle reads one format either way.</summary>
    public void RecordLaunched(IReadOnlyList<LaunchedClient> rows)
    {
        // An empty roster writes no file and registers no path.
        if (rows.Count == 0) return;

        var path = NewLaunchedFile();
        // The state dir may not exist yet on the first launch of a session.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(rows));
    }

    /// <summary>Every row this session wrote, across its launches.</summary>
    public IReadOnlyList<LaunchedClient> Rows()
    {
        // The trailing separator keeps a sibling directory whose name starts with the state dir's
        // name from passing the prefix check. GetFullPath first resolves any ".." segments, so a
        // listed path cannot step outside. The comparison ignores case, as Windows paths do.
        var baseDir = Path.GetFullPath(_store.StateDir).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
        var rows = new List<LaunchedClient>();
        foreach (var file in _store.LaunchedFiles())
        {
            try
            {
                var path = Path.GetFullPath(file);
                // Paths outside the state dir, or not yet written, add no rows. A path registered
                // by NewLaunchedFile but never filled is therefore harmless.
                if (!path.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase) || !File.Exists(path))
                    continue;
                // A roster holding JSON null adds nothing rather than failing.
                rows.AddRange(JsonSerializer.Deserialize<List<LaunchedClient>>(File.ReadAllText(path)) ?? new());
            }
            catch { /* an unreadable roster is treated as missing (same as an absent one) */ }
        }

        return rows;
    }

    /// <summary>Clients adopted into the QA note by name, during this and earlier sessions.</summary>
    public IReadOnlyList<LaunchedClient> AdoptedRows()
    {
        // Any failure reading the QA note yields no adopted rows, so adoption fails toward not
        // owned.
        try { return _store.Current()?.Adopted ?? Array.Empty<LaunchedClient>(); } catch { return Array.Empty<LaunchedClient>(); }
    }

    /// <summary>True when a marked client is one this session adopted (name + start match).</summary>
    public bool IsAdopted(MarkedClient c)
    {
        // Adoption needs a name. Clients built with an empty character, such as those from
        // RunningUnmarked, never match here.
        if (c.StartedAtUtc is not { } started || c.Character.Length == 0)
            return false;
        var ms = started.ToUnixTimeMilliseconds();
        // With a record at 10000 ms, an OS start of 11500 differs by 1500 and matches; 12500
        // differs by 2500 and does not. A reused PID with a later start fails the same way.
        return AdoptedRows().Any(r => r.Pid == c.Pid
            && Math.Abs(r.StartedUnixMs - ms) <= ToleranceMs
            && string.Equals(r.Character, c.Character, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// True when this session launched or adopted the client.
    ///
    /// A launch matches on the process ID plus its start time, deliberately not on a
    /// character name. A character name is only an adoption INPUT and not an owner KEY,
    /// because it is ambiguous both ways (two windows of one account across servers share
    /// a name; a seeded launch and a later independent launch of the same account share
    /// one too). Two processes are the same client only when they are the same process.
    /// </summary>
    public bool Owns(MarkedClient c)
    {
        // Without a start time the PID alone could belong to a reused process, so the client is
        // never owned.
        if (c.StartedAtUtc is not { } started)
            return false;
        var ms = started.ToUnixTimeMilliseconds();
        return Rows().Any(r => r.Pid == c.Pid && Math.Abs(r.StartedUnixMs - ms) <= ToleranceMs)
            || IsAdopted(c);
    }

    /// <summary>
    /// Clients this session launched whose title does not read as a marker yet, with
    /// the start timestamp. Matched against the local launch record only, keyed by PID
    /// and start time, so it holds whatever the title shows. Character and server are
    /// left empty.
    /// </summary>
    public IReadOnlyList<(MarkedClient Client, long StartedMs)> RunningUnmarked(IEnumerable<GameWindow> windows)
    {
        // The rosters are read once per call, not once per window.
        var rows = Rows();
        var list = new List<(MarkedClient, long)>();
        foreach (var w in windows)
        {
            if (TitleMarker.TryParse(w.Title, out _, out _)) continue;   // already reads as a marker — the marked path owns it
            if (w.StartedAtUtc is not { } started) continue;
            var ms = started.ToUnixTimeMilliseconds();
            if (!rows.Any(r => r.Pid == w.Pid && Math.Abs(r.StartedUnixMs - ms) <= ToleranceMs))
                continue;
            list.Add((new MarkedClient(w.Pid, "", "", w.WindowHandle, started), ms));
        }

        return list;
    }

    /// <summary>
    /// Clients this session launched or adopted under a given character name, matched
    /// by PID and start time whether or not the window carries a title marker yet. The
    /// character comes from the record; the server is left empty. An empty name or one
    /// with no record yields nothing.
    /// </summary>
    public IReadOnlyList<MarkedClient> OwnedByName(string character, IEnumerable<GameWindow> windows)
    {
        // A null name is treated like an empty one, and surrounding spaces are ignored.
        var want = (character ?? "").Trim();
        if (want.Length == 0) return Array.Empty<MarkedClient>();

        // Launch rows come before adopted rows, so FirstOrDefault prefers the launch record when
        // both match one process.
        var rows = Rows().Concat(AdoptedRows())
            .Where(r => string.Equals(r.Character, want, StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (rows.Count == 0) return Array.Empty<MarkedClient>();

        var list = new List<MarkedClient>();
        foreach (var w in windows)
        {
            if (w.StartedAtUtc is not { } started) continue;
            var ms = started.ToUnixTimeMilliseconds();
            var row = rows.FirstOrDefault(r => r.Pid == w.Pid && Math.Abs(r.StartedUnixMs - ms) <= ToleranceMs);
            if (row is not null)
                list.Add(new MarkedClient(w.Pid, row.Character, "", w.WindowHandle, started));
        }

        return list;
    }

    /// <summary>
    /// Of the given marked clients, those this session launched (pid + start match)
    /// or adopted, with the start timestamp, in the order given. Windows with no record,
    /// across any number of launch files, are the ones this session did not start.
    /// </summary>
    public IReadOnlyList<(MarkedClient Client, long StartedMs)> Running(IEnumerable<MarkedClient> marked)
    {
        var rows = Rows();
        var list = new List<(MarkedClient, long)>();
        foreach (var c in marked)
        {
            if (c.StartedAtUtc is not { } started) continue;
            var ms = started.ToUnixTimeMilliseconds();
            // IsAdopted rereads the QA note for each client; only the launch rosters are read
            // once.
            if (rows.Any(r => r.Pid == c.Pid && Math.Abs(r.StartedUnixMs - ms) <= ToleranceMs) || IsAdopted(c))
                list.Add((c, ms));
        }

        return list;
    }
}
