using VALNOTRA.Desktop.Services;

namespace VALNOTRA.Desktop.Diagnostics.Logs;

/// <summary>One place a line can come from. The label is for the filter row, not the product.</summary>
public sealed record LogSource(string Id, string Label);

/// <summary>One file on disk, read end to end.</summary>
public sealed record LogFile(string Path, LogKind Kind, int? Pid, DateTime LastWriteLocal);

/// <summary>What the pane filters the merged log by.</summary>
public sealed record LogFilter(
    string SourceId, LogLevelFilter Level, DateTime WindowStart, string Search);

/// <summary>The red and amber dot beside the <c>Logs</c> tab.</summary>
public readonly record struct LogCounts(int Errors, int Warnings);

/// <summary>
/// Filtering and counting the merged log, apart from the window that shows it and the
/// background task that fills it, so one reading of the rules is what the screen and
/// the test both use.
/// </summary>
public static class LogQuery
{
    public static bool Passes(LogEntry e, LogFilter f)
    {
        if (e.Time < f.WindowStart) return false;
        // A null source id lets every source through.
        if (f.SourceId is not null && e.SourceId != f.SourceId) return false;
        if (f.Level == LogLevelFilter.ErrorsOnly && e.Level != LogLevel.Error) return false;
        // Keeps Warn and every level ordered above it.
        if (f.Level == LogLevelFilter.WarningsAndErrors && e.Level < LogLevel.Warn) return false;

        // An empty search passes everything. Otherwise the text must occur in the message or the
        // area, compared ordinally and ignoring case.
        if (f.Search.Length > 0
            && e.Message.IndexOf(f.Search, StringComparison.OrdinalIgnoreCase) < 0
            && e.Area.IndexOf(f.Search, StringComparison.OrdinalIgnoreCase) < 0)
            return false;
        return true;
    }

    /// <summary>Newest first, at most <paramref name="max"/> of them.</summary>
    public static List<LogEntry> Apply(
        IReadOnlyList<LogEntry> all, LogFilter f, int max, out int total)
    {
        var keep = new List<LogEntry>();
        // Walks from the end, so the result is in reverse order of all, which is newest first when
        // all is oldest first.
        for (int i = all.Count - 1; i >= 0; i--)
            if (Passes(all[i], f)) keep.Add(all[i]);
        // total counts every match before the cut. With 1200 matches and max 500, total is 1200
        // and 500 entries come back.
        total = keep.Count;
        // Cut before the pane formats a single display string.
        if (keep.Count > max) keep.RemoveRange(max, keep.Count - max);
        return keep;
    }

    /// <summary>Red and amber since <paramref name="windowStart"/>.</summary>
    public static LogCounts Count(IReadOnlyList<LogEntry> all, DateTime windowStart)
    {
        int errors = 0, warnings = 0;
        foreach (LogEntry e in all)
        {
            // Only the window applies here; source, level and search filters never touch the
            // counts.
            if (e.Time < windowStart) continue;
            if (e.Level == LogLevel.Error) errors++;
            else if (e.Level == LogLevel.Warn) warnings++;
        }
        return new LogCounts(errors, warnings);
    }
}
