using System.Text;

namespace VALNOTRA.Desktop.Services;

/// <summary>
/// The shared durability primitive for app-owned files.
/// <list type="bullet">
///   <item><see cref="WriteAtomic"/> — stage, FLUSH, then publish with <c>File.Replace</c>
///   (preserving the previous copy at <c>&lt;path&gt;.bak</c>), falling back to a move when the file
///   is new. A crash leaves the old file or the new one, never a half-written one.</item>
///   <item><see cref="SetAside"/> — move a damaged file out of the way and say so through
///   <see cref="Subscribe"/>'s sink, instead of deleting the evidence.</item>
/// </list>
/// <see cref="Subscribe"/> REPLAYS every notice raised before a sink was bound, so failures during
/// startup are not lost. Subscribing replaces the previous sink rather than adding to it.
/// </summary>
public static class StoreFile
{
    /// <summary>Guards the sink and the notices pending delivery.</summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Static, so there is one sink for the whole process.
    /// </summary>
    private static Action<StoreFileNotice>? _sink;
    private static readonly System.Collections.Generic.List<StoreFileNotice> Pending = new();

    /// <summary>When false, a damaged file is left in place and <see cref="SetAside"/> reports that
    /// it was not moved.</summary>
    public static bool MoveCorruptAside { get; set; } = true;

    public static void Subscribe(Action<StoreFileNotice> sink)
    {
        List<StoreFileNotice> replay;
        // The swap and drain happen under Gate, and delivery happens outside it. Pending notices
        // replay in raise order, and a throwing sink loses only the notice that failed.
        lock (Gate) { _sink = sink; replay = Pending.ToList(); Pending.Clear(); }
        foreach (var n in replay) { try { sink(n); } catch { } }
    }

    /// <summary>Unsubscribe AND drop anything undelivered. For tests.</summary>
    public static void ResetForTests() { lock (Gate) { _sink = null; Pending.Clear(); } }

    public static string BackupPath(string path) => path + ".bak";

    /// <summary>
    /// UTF-8 without a byte-order mark.
    /// </summary>
    public static void WriteAtomic(string path, string text) =>
        WriteAtomic(path, new UTF8Encoding(false).GetBytes(text));

    public static void WriteAtomic(string path, byte[] bytes)
    {
        var full = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        // The staging file sits beside the target so the final replace or move stays on the same
        // volume.
        var tmp = full + ".tmp";
        try
        {
            using (var stream = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes, 0, bytes.Length);
                // Flush(true) pushes the bytes to disk before publishing. Without it, a crash
                // after the replace could leave a published file whose data never reached the
                // disk.
                stream.Flush(true);
            }
            // Each replace overwrites the previous .bak, so only one prior copy is ever kept.
            if (File.Exists(full)) File.Replace(tmp, full, BackupPath(full), ignoreMetadataErrors: true);
            else File.Move(tmp, full);
        }
        catch
        {
            // The staging file is removed and the original exception propagates. A failure before
            // publishing leaves the target untouched.
            try { File.Delete(tmp); } catch { }
            throw;
        }
    }

    /// <returns>True when the file was moved aside (or is absent) and recovery may proceed; false when
    /// it was not moved, in which case the caller must STOP rather than overwrite the only evidence.</returns>
    public static bool SetAside(string path, Exception ex)
    {
        var fileName = Path.GetFileName(path);
        string? aside;
        bool moved;
        try
        {
            // An absent file counts as moved: there is no evidence to protect, so recovery may
            // proceed.
            if (!File.Exists(path)) { moved = true; aside = null; }
            else if (!MoveCorruptAside) { moved = false; aside = null; }
            // A file the process cannot READ is not a corrupt file: IO errors are transient and
            // access-control errors are permission. Renaming it would not make it readable.
            else if (ex is System.IO.IOException || ex is UnauthorizedAccessException) { moved = false; aside = null; }
            else
            {
                // The name uses local time to the second. A collision within the same second gets
                // "-2", "-3" and so on appended.
                aside = path + ".corrupt-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture);
                for (var n = 2; File.Exists(aside); n++)
                    aside = path + ".corrupt-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture) + "-" + n;
                File.Move(path, aside);
                // The notice is raised only after the move has succeeded, with the aside path.
                Raise(new StoreFileNotice(fileName, aside, ex.GetType().Name));
                moved = true;
            }
        }
        catch
        {
            // The file could not be moved; report that rather than a recovery that did not happen.
            Raise(new StoreFileNotice(fileName, null, ex.GetType().Name));
            moved = false;
        }
        return moved;
    }

    private static void Raise(StoreFileNotice n)
    {
        Action<StoreFileNotice>? s;
        // A notice is queued only while no sink is bound. Delivery happens outside Gate, and sink
        // errors are swallowed.
        lock (Gate) { s = _sink; if (s is null) Pending.Add(n); }
        if (s is not null) { try { s(n); } catch { } }
    }
}

/// <summary>
/// One damaged file reported by <see cref="StoreFile.SetAside"/>, as a value. <see cref="AsidePath"/>
/// is null when the file could not be moved.
/// </summary>
public sealed record StoreFileNotice(string FileName, string? AsidePath, string Reason);
