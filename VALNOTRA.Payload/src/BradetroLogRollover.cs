using System.Diagnostics;

namespace VALNOTRA.Payload;

/// <summary>Archives a previous process's log before the writer truncates it.</summary>
/// <remarks>
/// A log whose last write predates this process's start belongs to a prior
/// process; archive it instead of discarding it. A log written by THIS
/// process (e.g. an in-process re-init) is left for the truncating write. Failure
/// is silent: the caller falls through to the normal truncate, and a logging
/// aid must never throw into the consumer.
/// </remarks>
internal static class BradetroLogRollover
{
    /// <summary>True iff <paramref name="path"/> was a prior process's log and was moved aside.</summary>
    internal static bool ArchiveIfStale(string path, DateTime processStartLocal)
    {
        try
        {
            if (!File.Exists(path)) return false;
            var lastWrite = File.GetLastWriteTime(path);
            // A log written at or after this process started is ours. When the start time is
            // unreadable (MinValue), this always returns false and nothing is archived.
            if (lastWrite >= processStartLocal) return false;
            // File.Move refuses an existing target. Two runs ending in the same second therefore
            // leave the second log in place for truncation.
            File.Move(path, ArchiveName(path, lastWrite));
            return true;
        }
        catch { return false; } // racing sibling process holds the file, etc.
    }

    /// <summary>The archive name: the log's own path plus the finish time of the run it recorded.</summary>
    internal static string ArchiveName(string path, DateTime lastWriteLocal) =>
        $"{path}.{lastWriteLocal:yyyyMMdd-HHmmss}.old";

    /// <summary>This process's start time, or <see cref="DateTime.MinValue"/> if it is unreadable.</summary>
    internal static DateTime CurrentProcessStart()
    {
        // Process holds an OS handle, hence the using.
        try { using var p = Process.GetCurrentProcess(); return p.StartTime; }
        catch { return DateTime.MinValue; }
    }
}
