using VALNOTRA.Bradetro.Diagnostics;

namespace VALNOTRA.Desktop.Diagnostics.Crash;

/// <summary>
/// The desktop side's record of WHICH client deaths it asked for.
///
/// When the launcher deliberately stops a client it leaves a mark for that process first. A
/// client exit with a fresh mark for its pid was the launcher's doing; an exit without one is
/// unexplained.
///
/// Marks carry a minute-scale age budget, so a stale mark cannot explain an unrelated later
/// death of a process that reused the pid.
/// </summary>
public static class ExpectedClientExits
{
    /// <summary>
    /// How recent an enforcement mark must be for its pid's exit to count as expected.
    /// </summary>
    public static readonly TimeSpan Window = TimeSpan.FromMinutes(2);

    /// <summary>
    /// A mark dated up to 10 s after now still counts. For example, a mark at 12:00:05 with now at
    /// 12:00:00 is fresh, while a mark 2 min 1 s old is not.
    /// </summary>
    static readonly TimeSpan FutureSlack = TimeSpan.FromSeconds(10);

    /// <summary>The expected-exits directory that lives next to <paramref name="crashDir"/>.</summary>
    public static string DirFor(string? crashDir)
    {
        if (string.IsNullOrWhiteSpace(crashDir))
            crashDir = YsCrashStore.DefaultDir();
        var parent = Path.GetDirectoryName(Path.GetFullPath(crashDir));
        // A root directory has no parent, so this falls back to the default crash dir's parent,
        // then to the working directory.
        if (string.IsNullOrEmpty(parent))
            parent = Path.GetDirectoryName(Path.GetFullPath(YsCrashStore.DefaultDir())) ?? ".";
        return Path.Combine(parent, "expected-exits");
    }

    /// <summary>
    /// The name is pid plus start time, e.g. 4120-133500000000000000, in invariant culture so it
    /// has no separators. A reused pid with a new start time gets a different file.
    /// </summary>
    static string NoteFile(string dir, int pid, long startFileTimeUtc) =>
        Path.Combine(dir,
            pid.ToString(System.Globalization.CultureInfo.InvariantCulture) + "-" +
            startFileTimeUtc.ToString(System.Globalization.CultureInfo.InvariantCulture));

    /// <summary>
    /// The one safe order for an enforcement stop: <b>note the expectation first, then
    /// terminate</b>.
    ///
    /// Marking after the kill could let the exit be observed before the mark exists. Marking
    /// before cannot disguise anything: a mark for a pid that is still running is inert, and a
    /// mark whose termination then fails is removed before the exception propagates.
    /// </summary>
    public static void StopAndNote(int pid, long? startFileTimeUtc, Action kill, string? dir = null, DateTime? nowUtc = null)
    {
        // Without a start time nothing is marked, but the kill still runs.
        var marked = startFileTimeUtc is long start && Mark(pid, start, dir, nowUtc);
        try
        {
            kill();
        }
        catch
        {
            // Only a mark this call wrote is removed, and throw; keeps the original stack.
            if (marked)
                Unmark(pid, startFileTimeUtc!.Value, dir);
            throw;
        }
    }

    /// <summary>
    /// Marks a deliberate, launcher-initiated client destruction so its exit is attributed
    /// rather than reported as a mystery, and prunes marks older than a day. Best-effort: a
    /// failed mark only costs the launcher the ability to attribute one exit, never correctness.
    /// </summary>
    public static bool Mark(int pid, long startFileTimeUtc, string? dir = null, DateTime? nowUtc = null)
    {
        try
        {
            if (startFileTimeUtc <= 0) return false;
            dir ??= DirFor(YsCrashStore.DefaultDir());
            Directory.CreateDirectory(dir);
            var now = nowUtc ?? DateTime.UtcNow;
            var path = NoteFile(dir, pid, startFileTimeUtc);
            File.WriteAllText(path, now.ToString("o", System.Globalization.CultureInfo.InvariantCulture));
            // Freshness is read from the last write time, not the file text, so it is set to the
            // supplied now.
            File.SetLastWriteTimeUtc(path, now);
            foreach (var old in Directory.GetFiles(dir))
            {
                try
                {
                    // This one-day prune is separate from the two-minute Window; the file just
                    // written has age zero and survives.
                    if (now - File.GetLastWriteTimeUtc(old) > TimeSpan.FromDays(1))
                        File.Delete(old);
                }
                catch { }
            }
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Removes the attribution for <paramref name="pid"/>. Exited pids get reused by later
    /// processes, and an unconsumed mark would let such a process's death ride the old one's
    /// attribution.
    /// </summary>
    public static void Unmark(int pid, long startFileTimeUtc, string? dir = null)
    {
        try
        {
            File.Delete(NoteFile(dir ?? DirFor(YsCrashStore.DefaultDir()), pid, startFileTimeUtc));
        }
        catch { }
    }

    /// <summary>
    /// True when the directory holds a fresh enforcement mark for <paramref name="pid"/>.
    /// Read-only: the mark is not consumed. Consumption is kept for directly owned processes
    /// (<see cref="TryConsume"/>).
    /// </summary>
    public static bool AnyMarkedForPid(int pid, string dir, DateTime nowUtc)
    {
        try
        {
            if (!Directory.Exists(dir)) return false;
            var prefix = pid.ToString(System.Globalization.CultureInfo.InvariantCulture) + "-";
            foreach (var path in Directory.GetFiles(dir))
            {
                // The trailing dash keeps pid 12 from matching 123-...; any start time for the pid
                // counts here.
                if (!Path.GetFileName(path).StartsWith(prefix, StringComparison.Ordinal)) continue;
                DateTime ts;
                try { ts = File.GetLastWriteTimeUtc(path); } catch { continue; }
                if (nowUtc - ts <= Window && ts - nowUtc <= FutureSlack)
                    return true;
            }
            return false;
        }
        catch { return false; }
    }

    /// <summary>
    /// Consumes the enforcement mark for <paramref name="pid"/> and its start time. Returns true
    /// when the consumed mark was fresh; the returned boolean is the attribution.
    /// </summary>
    public static bool TryConsume(int pid, long? startFileTimeUtc, string dir, DateTime nowUtc)
    {
        try
        {
            if (startFileTimeUtc is not > 0) return false;
            var path = NoteFile(dir, pid, startFileTimeUtc.Value);
            DateTime ts;
            try
            {
                // FileShare.None with DeleteOnClose lets only one caller open the mark, and the
                // file is deleted when the stream is disposed, after its write time is read. A
                // missing or already-held file returns false.
                using var consume = new FileStream(path, FileMode.Open, FileAccess.Read,
                    FileShare.None, bufferSize: 1, FileOptions.DeleteOnClose);
                ts = File.GetLastWriteTimeUtc(path);
            }
            catch { return false; }
            // A stale mark is still deleted; it just does not attribute the exit.
            return nowUtc - ts <= Window && ts - nowUtc <= FutureSlack;
        }
        catch { return false; }
    }
}
