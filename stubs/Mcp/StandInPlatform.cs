// Stand-ins for ys-mcp's Windows seams off Windows (McpServerWiring picks them when !OperatingSystem.IsWindows()):
// the game window list (user32 enumeration) over the stand-in window table, the window facts
// (GetForegroundWindow / QueryFullProcessImageName) from the table and /proc, and the window capture
// (PrintWindow + GDI) as a PNG of the stand-in window's size. The table is stubs/WindowTable.
using System.Diagnostics;
using System.Drawing;
using System.Text.Json;
using BigGustave;
using VALNOTRA.Stubs;

namespace VALNOTRA.Mcp;

/// <summary>The reading side of the stand-in window table.</summary>
internal static class StandInWindowTable
{
    /// <summary>The windows of processes still running (a crashed client leaves its file), by pid.</summary>
    public static IReadOnlyList<WindowRow> List()
    {
        var list = new List<WindowRow>();
        if (!Directory.Exists(WindowTable.Dir)) return list;
        foreach (var f in Directory.GetFiles(WindowTable.Dir, "*.json"))
        {
            try
            {
                var e = JsonSerializer.Deserialize<WindowRow>(File.ReadAllText(f));
                if (e != null && Alive(e.Pid)) list.Add(e);
            }
            catch (Exception ex) when (ex is IOException or JsonException) { /* being replaced */ }
        }
        return list.OrderBy(e => e.Pid).ToList();
    }

    /// <summary>The handle in the table's "foreground" file, 0 when none is in front.</summary>
    public static long Foreground()
    {
        try { return long.TryParse(File.ReadAllText(Path.Combine(WindowTable.Dir, "foreground")).Trim(), out var h) ? h : 0; }
        catch (IOException) { return 0; }
    }

    private static bool Alive(int pid)
    {
        try { using var p = Process.GetProcessById(pid); return !p.HasExited; }
        catch (ArgumentException) { return false; }
    }
}

internal sealed class TableGameWindowSource : IGameWindowSource
{
    public IReadOnlyList<GameWindow> List() =>
        StandInWindowTable.List().Select(e => new GameWindow(e.Pid, e.Title, (nint)e.Hwnd, StartOf(e.Pid))).ToList();

    private static DateTimeOffset? StartOf(int pid)
    {
        try { using var p = Process.GetProcessById(pid); return new DateTimeOffset(p.StartTime.ToUniversalTime(), TimeSpan.Zero); }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException) { return null; }
    }
}

internal sealed class ProcWindowFacts : IWindowFacts
{
    public nint ForegroundWindow() => (nint)StandInWindowTable.Foreground();

    /// <summary>/proc/&lt;pid&gt;/exe; for a managed program run as "dotnet x.dll", the dll.</summary>
    public string? ImagePath(int pid)
    {
        try
        {
            var exe = new FileInfo($"/proc/{pid}/exe").LinkTarget;
            if (exe == null || Path.GetFileNameWithoutExtension(exe) != "dotnet") return exe;
            var dll = File.ReadAllText($"/proc/{pid}/cmdline").Split('\0').Skip(1)
                .FirstOrDefault(a => a.EndsWith(".dll", StringComparison.OrdinalIgnoreCase));
            return dll == null ? exe : Path.GetFullPath(dll, new FileInfo($"/proc/{pid}/cwd").LinkTarget ?? "/");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }
}

internal sealed class StandInWindowCapture : IWindowCapture
{
    public Bitmap Capture(nint hwnd) => throw new PlatformNotSupportedException("GDI capture is Windows-only");

    /// <summary>The stand-in window has no pixels of its own: the picture is its client area at its size
    /// (scaled to maxWidth), one colour per window handle.</summary>
    public (byte[] Png, int Width, int Height) CapturePng(nint hwnd, int maxWidth)
    {
        if (hwnd == nint.Zero) throw new ToolError("client has no main window");
        var e = StandInWindowTable.List().FirstOrDefault(x => x.Hwnd == hwnd) ?? throw new ToolError("window is gone");
        if (e.Width <= 0 || e.Height <= 0) throw new ToolError("window is minimized or has no size");
        if (maxWidth <= 0) maxWidth = PngEncoder.DefaultMaxWidth;
        int w = Math.Min(e.Width, maxWidth), h = Math.Max(1, (int)Math.Round(e.Height * (double)w / e.Width));
        var b = PngBuilder.Create(w, h, false);
        var c = new Pixel((byte)(hwnd * 67), (byte)(hwnd * 131), (byte)(hwnd * 199));
        for (var y = 0; y < h; y++)
            for (var x = 0; x < w; x++)
                b.SetPixel(c, x, y);
        using var ms = new MemoryStream();
        b.Save(ms);
        return (ms.ToArray(), w, h);
    }
}
