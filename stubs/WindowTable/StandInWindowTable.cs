// Stand-in for the Windows top-level window list (titles, handles, foreground) off Windows.
// The stand-in game client writes its window here; ys-mcp and the desktop's stand-ins read it.
// Format: /work/notes/window-table.md — one <pid>.json per window in a per-user temp folder, plus a
// "foreground" file holding the handle of the window in front.
using System.Diagnostics;
using System.Text.Json;

namespace VALNOTRA.Stubs;

internal static class StandInWindowTable
{
    internal sealed record Entry(int Pid, long Hwnd, string Title, int X = 0, int Y = 0, int Width = 1280, int Height = 720);

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static string Dir
    {
        get
        {
            var env = Environment.GetEnvironmentVariable("YS_WINDOW_TABLE");
            return string.IsNullOrWhiteSpace(env) ? Path.Combine(Path.GetTempPath(), "ys-windows-" + Environment.UserName) : env;
        }
    }

    /// <summary>The windows of running processes, by pid.</summary>
    public static IReadOnlyList<Entry> List()
    {
        var list = new List<Entry>();
        if (!Directory.Exists(Dir)) return list;
        foreach (var f in Directory.GetFiles(Dir, "*.json"))
        {
            try
            {
                var e = JsonSerializer.Deserialize<Entry>(File.ReadAllText(f), Json);
                if (e != null && Alive(e.Pid)) list.Add(e);
            }
            catch (Exception ex) when (ex is IOException or JsonException) { /* being replaced or half written */ }
        }
        return list.OrderBy(e => e.Pid).ToList();
    }

    public static void Write(Entry e)
    {
        Directory.CreateDirectory(Dir);
        var file = Path.Combine(Dir, e.Pid + ".json");
        File.WriteAllText(file + ".tmp", JsonSerializer.Serialize(e, Json));
        File.Move(file + ".tmp", file, true);
    }

    public static void Remove(int pid)
    {
        try { File.Delete(Path.Combine(Dir, pid + ".json")); } catch (IOException) { }
    }

    /// <summary>The handle of the window in front, 0 when none.</summary>
    public static long Foreground()
    {
        try { return long.TryParse(File.ReadAllText(Path.Combine(Dir, "foreground")).Trim(), out var h) ? h : 0; }
        catch (IOException) { return 0; }
    }

    private static bool Alive(int pid)
    {
        try { using var p = Process.GetProcessById(pid); return !p.HasExited; }
        catch (ArgumentException) { return false; }
    }
}
