// Stand-in for the OS window list (user32 EnumWindows/GetWindowText/window rects) off Windows:
// each stand-in game window is one JSON file <pid>.json in a shared folder, written by
// stubs/GameClient and read by the desktop and MCP stand-ins. Link this file to use it.
using System.Text.Json;

namespace VALNOTRA.Stubs;

public sealed record WindowRow(int Pid, long Hwnd, string Title, int X, int Y, int Width, int Height);

public static class WindowTable
{
    /// <summary>YS_WINDOW_TABLE when set, else a per-user folder under the temp folder.</summary>
    public static string Dir =>
        Environment.GetEnvironmentVariable("YS_WINDOW_TABLE") is { Length: > 0 } d
            ? d
            : Path.Combine(Path.GetTempPath(), "valnotra-windows-" + Environment.UserName);

    public static void Put(WindowRow row)
    {
        Directory.CreateDirectory(Dir);
        var path = Path.Combine(Dir, row.Pid + ".json");
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(row));
        File.Move(path + ".tmp", path, overwrite: true);
    }

    public static void Remove(int pid)
    {
        try { File.Delete(Path.Combine(Dir, pid + ".json")); } catch { }
    }
}
