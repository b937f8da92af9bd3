using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace VALNOTRA.Desktop.Diagnostics.Crash;

/// <summary>
/// Keeps the client's crash dumps bounded: only the newest few are kept. Pruned straight
/// after a crash record is written, which is the only moment a new one can appear.
/// </summary>
public static class CrashDumpRetention
{
    /// <summary>
    /// Matches the DumpCount default that WerLocalDumps writes.
    /// </summary>
    public const int DefaultKeep = 3;

    /// <summary>The file names of the client's crash dumps.</summary>
    public static readonly string[] Patterns = ["eq2-*.dmp", "EverQuest2.exe.*.dmp"];

    /// <summary>
    /// Deletes the oldest dumps, keeping the newest <paramref name="keep"/> by last write
    /// time. Empty files are left alone, and a file matched by both patterns counts once.
    /// </summary>
    /// <returns>The paths that were deleted.</returns>
    public static IReadOnlyList<string> Prune(string dir, int keep = DefaultKeep, IDumpFolder folder = null)
    {
        folder ??= DiskDumpFolder.Instance;
        var removed = new List<string>();
        try
        {
            // Zero-length files are dropped here, so they are neither deleted nor counted toward
            // keep.
            var candidates = Patterns.SelectMany(p => folder.List(dir, p)).Where(f => f.Length > 0).ToList();
            // Ties on write time fall back to path order, so the same folder always prunes the
            // same files. Example: five dumps with keep 3 lose the two oldest; keep 0 or less
            // deletes them all.
            foreach (var gone in candidates
                         .GroupBy(f => f.Path, StringComparer.OrdinalIgnoreCase)
                         .Select(g => g.First())
                         .OrderByDescending(f => f.Modified)
                         .ThenByDescending(f => f.Path, StringComparer.OrdinalIgnoreCase)
                         .ToList()
                         .Skip(Math.Max(0, keep)))
            {
                // A failed delete is left out of the returned list, and the loop goes on to the
                // next file.
                if (folder.Delete(gone.Path)) removed.Add(gone.Path);
            }
        }
        catch { /* keeping the record beats keeping this tidy */ }
        return removed;
    }
}

/// <summary>The dump folder on disk.</summary>
public sealed class DiskDumpFolder : IDumpFolder
{
    public static readonly DiskDumpFolder Instance = new();

    public IEnumerable<(string Path, long Length, DateTime Modified)> List(string dir, string pattern)
    {
        // A null, empty or missing folder lists nothing instead of throwing.
        if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return [];
        var found = new List<(string, long, DateTime)>();
        foreach (string f in Directory.EnumerateFiles(dir, pattern))
        {
            try
            {
                var info = new FileInfo(f);
                found.Add((f, info.Length, info.LastWriteTimeUtc));
            }
            catch { /* gone between enumeration and stat */ }
        }
        return found;
    }

    public bool Delete(string path)
    {
        try { File.Delete(path); return true; }
        catch { return false; }
    }
}
