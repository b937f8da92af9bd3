using System.Text.Json;

namespace VALNOTRA.Bradetro.Diagnostics;

/// <summary>
/// Files shared between the desktop and a client about a live remote-link session:
/// <c>remote-link-active.json</c> (peer, country, last command) while a link is up, and
/// <c>remote-link-end.request</c> a client leaves to ask the desktop to end it.
/// </summary>
public static class RemoteLinkSignal
{
    const string ActiveFile = "remote-link-active.json";
    const string EndFile = "remote-link-end.request";

    /// <summary>The user log folder (parent of the crash folder).</summary>
    public static string DefaultDir() => Path.GetDirectoryName(YsCrashStore.DefaultDir()) ?? ".";

    /// <summary>Consumes an end request; true when one was there.</summary>
    public static bool TakeEndRequest(string dir)
    {
        try
        {
            var path = Path.Combine(dir, EndFile);
            if (!File.Exists(path)) return false;
            File.Delete(path);
            return true;
        }
        catch { return false; }
    }

    public static void WriteActive(string dir, string peer, string country, string lastCmd)
    {
        try
        {
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, ActiveFile);
            File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(new { peer, country, lastCommand = lastCmd, timeUtc = DateTime.UtcNow }));
            File.Move(path + ".tmp", path, true);
        }
        catch { }
    }

    public static void ClearActive(string dir)
    {
        try { File.Delete(Path.Combine(dir, ActiveFile)); } catch { }
    }
}
