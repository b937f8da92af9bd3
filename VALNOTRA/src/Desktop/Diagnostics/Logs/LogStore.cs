using System.Linq;
using System.Text.RegularExpressions;
using VALNOTRA.Desktop.Diagnostics.Bundle;

namespace VALNOTRA.Desktop.Diagnostics.Logs;

// The log tab's rolling in-memory tail, and the only place that touches the files.
public sealed class LogStore
{
    /// <summary>
    /// Only a freshly loaded tail is trimmed to this, and the oldest entries go first.
    /// </summary>
    public const int MaxEntriesPerFile = 20_000;
    /// <summary>
    /// Caps how far LoadTail grows back from the end, and how much one ReadForward takes in a
    /// single tick.
    /// </summary>
    public const int MaxTailBytes = 16 * 1024 * 1024;
    /// <summary>
    /// First tail size. LoadTail doubles it: 256 KiB, 512 KiB, then 1, 2, 4, 8 and 16 MiB, so a
    /// file gets at most seven reads.
    /// </summary>
    private const int FirstTailBytes = 256 * 1024;

    private readonly string _userLogDir;     // LogPaths.UserLogDir
    private readonly string _desktopLogPath; // LogFiles.ControlledLogPath()
    private readonly object _gate = new();
    /// <summary>
    /// Windows paths compare case-insensitively, so one file reached under two casings is tracked
    /// once.
    /// </summary>
    private readonly Dictionary<string, FileState> _files =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Always replaced by a new list and never changed in place, so a list returned by Snapshot
    /// does not shift under its holder.
    /// </summary>
    private List<LogEntry> _entries = new();
    private DateTime _windowStart;

    public LogStore(string userLogDir, string desktopLogPath)
    {
        _userLogDir = userLogDir;
        _desktopLogPath = desktopLogPath;
    }

    // Which files are in scope: everything changed since `windowStartLocal`.
    // Pure and safe anywhere -- also called off the UI thread to decide whether
    // a directory-stamp change is worth a Reload.
    public IReadOnlyList<LogFile> Discover(DateTime windowStartLocal)
    {
        var found = new List<LogFile>();
        // A failure part-way still returns the files found before it.
        try
        {
            if (!string.IsNullOrEmpty(_desktopLogPath))
            {
                var dir = Path.GetDirectoryName(_desktopLogPath);
                var baseName = Path.GetFileName(_desktopLogPath);
                if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
                {
                    foreach (var fi in new DirectoryInfo(dir).EnumerateFiles(baseName + "*"))
                    {
                        // The "*" wildcard is coarse. This keeps only the base name itself or the
                        // base name plus a numeric suffix, e.g. "x.log" and "x.log.2" but not
                        // "x.log.bak".
                        if (!Regex.IsMatch(fi.Name, "^" + Regex.Escape(baseName) + @"(\.\d+)?$"))
                            continue;
                        if (fi.LastWriteTime < windowStartLocal)
                            continue;
                        found.Add(new LogFile(fi.FullName, LogKind.Desktop, null, fi.LastWriteTime));
                    }
                }
            }
            if (!string.IsNullOrEmpty(_userLogDir) && Directory.Exists(_userLogDir))
            {
                foreach (var fi in new DirectoryInfo(_userLogDir).EnumerateFiles())
                {
                    if (fi.LastWriteTime < windowStartLocal)
                        continue;
                    if (!BundleLogPatterns.TryGetKind(fi.Name, out var kind, out var pid))
                        continue;
                    found.Add(new LogFile(fi.FullName, kind, pid, fi.LastWriteTime));
                }
            }
        }
        catch
        {
            // An unreadable folder shows fewer files, not no working view.
        }
        return found;
    }

    // How many times the directories were listed (Reload and each rescan).
    public int ListCount { get; private set; }

    // What a cheap enumeration says about both directories, so the caller can
    // rescan exactly when something changed.
    private DateTime[] DirStamps()
    {
        // Both paths are fixed at construction, so every call fills the same slots in the same
        // order and arrays compare element by element.
        var list = new List<DateTime>();
        if (!string.IsNullOrEmpty(_desktopLogPath))
            list.Add(DirWriteTimeUtc(Path.GetDirectoryName(_desktopLogPath)));
        if (!string.IsNullOrEmpty(_userLogDir))
            list.Add(DirWriteTimeUtc(_userLogDir));
        return list.ToArray();
    }

    private DateTime[] _dirStamps = Array.Empty<DateTime>();
    /// <summary>
    /// Starts true so the first TakeDirStamps always reports a change.
    /// </summary>
    private bool _dirRacy = true;

    // Takes the stamps and reports whether the view should rescan: they
    // changed, or their write settles near now and a change may still follow.
    private bool TakeDirStamps()
    {
        var stamps = DirStamps();
        var changed = _dirRacy || !stamps.AsSpan().SequenceEqual(_dirStamps);
        _dirStamps = stamps;
        // Duration() also catches stamps ahead of the clock. A stamp 1.5 s old makes the next call
        // rescan even if nothing moves. An unreadable directory's default stamp is never racy.
        _dirRacy = stamps.Any(t => (DateTime.UtcNow - t).Duration() < TimeSpan.FromSeconds(2));
        return changed;
    }

    // Discover and rebuild. For opening the tab and for a new window (changing
    // levels); the timer does Refresh instead.
    public void Reload(DateTime windowStartLocal)
    {
        lock (_gate)
        {
            // LoadTail re-registers each file it reads, so the table ends up holding exactly what
            // Discover returned.
            _files.Clear();
            // The result is ignored because Reload lists anyway. Taking the stamps here gives the
            // next Refresh its baseline.
            TakeDirStamps();
            ListCount++;
            var all = new List<LogEntry>();
            // Must be set before loading, because LoadTail, FirstStampOlderThan and Parse all read
            // it.
            _windowStart = windowStartLocal;
            foreach (var f in Discover(windowStartLocal))
                all.AddRange(LoadTail(f));
            _entries = Sorted(all);
        }
    }

    // The timer's per-tick call: pick up new files, read what each has appended,
    // drop and reload one that shrank. Returns whether the entries changed.
    public bool Refresh()
    {
        lock (_gate)
        {
            var added = new List<LogEntry>();
            var changed = false;

            if (TakeDirStamps())
            {
                ListCount++;
                foreach (var f in Discover(_windowStart))
                {
                    // Known files are handled by the length loop below.
                    if (_files.ContainsKey(f.Path))
                        continue;
                    added.AddRange(LoadTail(f));
                    changed = true;
                }
            }

            // Copied first because LoadTail in the shrink branch writes into _files during the
            // loop. Files just loaded above are in this pass too; their offset matches their
            // length unless they grew in between.
            foreach (var st in _files.Values.ToList())
            {
                var f = st.File;
                long len;
                try { len = new FileInfo(f.Path).Length; }
                catch { continue; } // gone; keep what was seen
                if (len == st.Offset)
                    continue;

                if (len < st.Offset)
                {
                    // Rotated smaller: old lines gone.
                    _entries = _entries.Where(e => !string.Equals(
                        e.FilePath, f.Path, StringComparison.OrdinalIgnoreCase)).ToList();
                    _files.Remove(f.Path);
                    added.AddRange(LoadTail(f));
                    changed = true;
                    continue;
                }

                // ReadForward advances st.Offset itself, and only past the last complete line.
                var read = ReadForward(st, len);
                if (read.Count > 0)
                {
                    added.AddRange(read);
                    changed = true;
                }
            }

            if (changed)
            {
                // Existing entries go before new ones, so on equal times the stable sort keeps the
                // older entries ahead.
                var merged = new List<LogEntry>(_entries.Count + added.Count);
                merged.AddRange(_entries);
                merged.AddRange(added);
                _entries = Sorted(merged);
            }
            return changed;
        }
    }

    /// <summary>
    /// Hands out the live list; see _entries for why it stays fixed.
    /// </summary>
    public IReadOnlyList<LogEntry> Snapshot() { lock (_gate) return _entries; }

    public IReadOnlyList<int> Pids()
    {
        lock (_gate)
            return _files.Values.Where(s => s.File.Pid is not null)
                .Select(s => s.File.Pid!.Value).Distinct().OrderBy(p => p).ToList();
    }

    /// <summary>
    /// Files without a pid count as the app itself.
    /// </summary>
    public bool HasApp() { lock (_gate) return _files.Values.Any(s => s.File.Pid is null); }

    // The files in scope, for opening one in the editor.
    public IReadOnlyList<LogFile> Files()
    {
        lock (_gate) return _files.Values.Select(s => s.File).ToList();
    }

    private static string IdOf(LogFile f) => f.Pid is { } p ? LogSources.PidId(p) : "app";

    // Merges are stable on equal instants: keep insertion order, do not shuffle.
    private static List<LogEntry> Sorted(List<LogEntry> l)
    {
        var order = new int[l.Count];
        for (var i = 0; i < order.Length; i++)
            order[i] = i;
        // Array.Sort is not stable, so the index breaks ties: equal times at positions 3 and 7
        // stay in that order.
        Array.Sort(order, (a, b) =>
        {
            var c = l[a].Time.CompareTo(l[b].Time);
            return c != 0 ? c : a.CompareTo(b);
        });
        var sorted = new List<LogEntry>(l.Count);
        foreach (var i in order)
            sorted.Add(l[i]);
        return sorted;
    }

    // Tail from the end, growing till the window is covered. The byte guard
    // caps the doubling.
    private List<LogEntry> LoadTail(LogFile f)
    {
        var st = new FileState { File = f, LastTime = f.LastWriteLocal };
        // Registered before reading, so Refresh's rediscovery skips the file even if the read
        // below fails.
        _files[f.Path] = st;
        try
        {
            // Sharing ReadWrite and Delete lets the writing process keep appending, and lets
            // rotation rename or delete the file while it is being read.
            using var fs = new FileStream(f.Path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            var len = fs.Length;
            long want = FirstTailBytes;
            byte[] buf;
            long start;
            while (true)
            {
                // A file shorter than the window is read whole from byte 0.
                start = Math.Max(0, len - want);
                buf = new byte[len - start];
                fs.Seek(start, SeekOrigin.Begin);
                var got = 0;
                while (got < buf.Length)
                {
                    var n = fs.Read(buf, got, buf.Length - got);
                    if (n <= 0)
                        break;
                    got += n;
                }
                // The file can shrink between Length and Read, so the buffer is trimmed to what
                // arrived.
                if (got < buf.Length)
                    Array.Resize(ref buf, got);
                // Each pass re-reads from scratch. It stops at the file start, at the byte cap, or
                // once the earliest stamp already predates the window.
                if (start == 0 || want >= MaxTailBytes || FirstStampOlderThan(buf, f, _windowStart))
                    break;
                want *= 2;
            }
            // Cut the head's partial line only where one began; a file whose only
            // line is longer than the window is kept whole, not blanked.
            var cut = 0;
            if (start > 0)
            {
                var nl = Array.IndexOf(buf, (byte)'\n');
                cut = nl < 0 ? buf.Length : nl + 1;
            }
            // Only a read from byte 0 can carry a BOM.
            var text = Decode(buf, cut, buf.Length - cut, start == 0);
            var lastNl = text.LastIndexOf('\n');
            var byteNl = Array.LastIndexOf(buf, (byte)'\n');
            var completeLen = byteNl < cut ? 0 : byteNl + 1 - cut;
            var complete = Decode(buf, cut, completeLen, start == 0);
            // The offset stops after the last newline, so a half-written final line is read next
            // tick. Bytes are counted in the raw buffer: start 1000 + cut 40 + 5000 complete
            // bytes gives 6040.
            st.Offset = start + cut + completeLen;
            // A file that never closes its final line is still parsed.
            if (lastNl < 0 && start == 0 && text.Length > 0 && len == st.Offset + buf.Length)
            {
                complete = text;
                st.Offset = len;
            }
            // The tail may reach back before the window; those entries are dropped here.
            var parsed = Parse(st, complete.Split('\n'), keepOlderThanWindow: false);
            if (parsed.Count > MaxEntriesPerFile)
                parsed.RemoveRange(0, parsed.Count - MaxEntriesPerFile);
            return parsed;
        }
        catch
        {
            return new List<LogEntry>();
        }
    }

    // Cheap probe so the tail window can grow: does the earliest stamped line
    // already predate the window?
    private static bool FirstStampOlderThan(byte[] buf, LogFile f, DateTime windowStart)
    {
        // For formats without continuations, other than Echo, the first 256 KiB is always enough.
        if (!LogLineParser.HasContinuations(f.Kind) && f.Kind != LogKind.Echo)
            return true; // single-line formats need no more at all
        // Only the first 64 KiB is scanned. The head line is usually partial and simply fails to
        // parse.
        var front = Decode(buf, 0, Math.Min(buf.Length, 64 * 1024), atFileStart: false);
        foreach (var l in front.Split('\n'))
            if (LogLineParser.TryParseStamp(l, out var t, out _))
                return t < windowStart;
        // No stamp found, so the window keeps growing.
        return false;
    }

    // Read only the bytes since last time, and only complete lines: a writer still
    // mid-flush gets picked up next tick instead of losing its continuations.
    private List<LogEntry> ReadForward(FileState st, long len)
    {
        try
        {
            using var fs = new FileStream(st.File.Path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            // A tick reads at most 16 MiB, which also keeps the int cast in range; the rest comes
            // next tick.
            var n = (int)Math.Min(len - st.Offset, MaxTailBytes);
            var buf = new byte[n];
            fs.Seek(st.Offset, SeekOrigin.Begin);
            var got = 0;
            while (got < n)
            {
                var r = fs.Read(buf, got, n - got);
                if (r <= 0)
                    break;
                got += r;
            }
            // Searches back from the last byte actually read. Math.Max covers got == 0.
            var lastNl = Array.LastIndexOf(buf, (byte)'\n', Math.Max(0, got - 1));
            if (got == 0 || lastNl < 0)
                return new List<LogEntry>(); // nothing finished this tick
            var text = Decode(buf, 0, lastNl + 1, atFileStart: false);
            st.Offset += lastNl + 1;
            // Appended lines are new, so they are kept even if their stamps fall before the
            // window.
            return Parse(st, text.Split('\n'), keepOlderThanWindow: true);
        }
        catch
        {
            return new List<LogEntry>();
        }
    }

    // atFileStart decides whether a leading BOM is removed; at a chunk boundary
    // mid-file it must be left alone.
    static string Decode(byte[] buf, int offset, int count, bool atFileStart)
    {
        var text = System.Text.Encoding.UTF8.GetString(buf, offset, Math.Max(0, count));
        return atFileStart && text.Length > 0 && text[0] == '\uFEFF' ? text[1..] : text;
    }

    internal static DateTime DirWriteTimeUtc(string? d)
    {
        // A missing or unreadable directory stamps as default. That value still compares, and it
        // never counts as racy.
        try { return !string.IsNullOrEmpty(d) ? Directory.GetLastWriteTimeUtc(d) : default; }
        catch { return default; }
    }

    private List<LogEntry> Parse(FileState st, string[] lines, bool keepOlderThanWindow)
    {
        var f = st.File;
        var id = IdOf(f);
        var newEntries = new List<LogEntry>();
        foreach (var raw in lines)
        {
            // Splitting on '\n' leaves the '\r' of CRLF lines.
            var line = raw.TrimEnd('\r');
            if (line.Length == 0)
                continue;
            var p = LogLineParser.Parse(f.Kind, line, f.LastWriteLocal);
            if (p.Stamped)
            {
                // In formats without continuations, unstamped lines take this time. It starts at
                // the file's last write time.
                st.LastTime = p.Time!.Value;
                var e = new LogEntry(p.Time!.Value, id, f.Kind, p.Level, p.Area, p.Message) { FilePath = f.Path };
                // st.Last survives across reads, so a continuation arriving on a later tick
                // extends an entry already handed out.
                st.Last = e;
                newEntries.Add(e);
            }
            else if (LogLineParser.HasContinuations(f.Kind) && st.Last is not null)
            {
                // Cap so a stamp-stripping file cannot grow a multi-megabyte string.
                if (st.Last.Message.Length < 2000)
                    st.Last.Message += " | " + line.Trim();
            }
            else
            {
                var e = new LogEntry(st.LastTime, id, f.Kind, p.Level, p.Area, p.Message) { FilePath = f.Path };
                st.Last = e;
                newEntries.Add(e);
            }
        }
        // Only the initial tail filters by window; forward reads keep everything.
        if (!keepOlderThanWindow)
            newEntries.RemoveAll(e => e.Time < _windowStart);
        return newEntries;
    }

    private sealed class FileState
    {
        public LogFile File = null!;
        /// <summary>
        /// Byte position just past the last consumed newline.
        /// </summary>
        public long Offset;
        public DateTime LastTime;
        public LogEntry? Last;
    }
}
