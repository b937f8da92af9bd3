using System.Runtime.InteropServices;

namespace VALNOTRA.Desktop.Services;

/// <summary>One monitor's work area in physical pixels; <see cref="Number"/> 1 is the primary.</summary>
public sealed record ScreenInfo(int Number, int X, int Y, int Width, int Height, bool Primary);

public static partial class ScreenCatalog
{
    /// <summary>The work area of screen <paramref name="number"/>; an unknown number falls back to
    /// the primary, then the first screen, then 1920x1080 at the origin.</summary>
    public static (int X, int Y, int Width, int Height) WorkAreaFor(IReadOnlyList<ScreenInfo> screens, int number)
    {
        // Screen 0 is all screens: the area spanning every one.
        if (number == 0 && screens.Count > 0)
        {
            int l = screens.Min(x => x.X), t = screens.Min(x => x.Y);
            return (l, t, screens.Max(x => x.X + x.Width) - l, screens.Max(x => x.Y + x.Height) - t);
        }
        var s = screens.FirstOrDefault(x => x.Number == number) ?? screens.FirstOrDefault(x => x.Primary) ?? screens.FirstOrDefault();
        return s is null ? (0, 0, 1920, 1080) : (s.X, s.Y, s.Width, s.Height);
    }

    /// <summary>The monitors now attached, primary first (the stand-in list off Windows).</summary>
    public static IReadOnlyList<ScreenInfo> Screens() =>
        OperatingSystem.IsWindows() ? WindowsScreens() : StandInScreens.List();

    private static IReadOnlyList<ScreenInfo> WindowsScreens()
    {
        var found = new List<(Rect Work, bool Primary)>();
        EnumDisplayMonitors(0, 0, (nint monitor, nint dc, ref Rect r, nint data) =>
        {
            var info = new MonitorInfo { Size = Marshal.SizeOf<MonitorInfo>() };
            if (GetMonitorInfoW(monitor, ref info)) found.Add((info.Work, (info.Flags & 1) != 0));
            return true;
        }, 0);
        return found.OrderByDescending(m => m.Primary)
            .Select((m, i) => new ScreenInfo(i + 1, m.Work.Left, m.Work.Top, m.Work.Right - m.Work.Left, m.Work.Bottom - m.Work.Top, m.Primary))
            .ToList();
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Rect { public int Left, Top, Right, Bottom; }

    [StructLayout(LayoutKind.Sequential)]
    private struct MonitorInfo { public int Size; public Rect Monitor; public Rect Work; public uint Flags; }

    private delegate bool MonitorEnumProc(nint monitor, nint dc, ref Rect rect, nint data);

    [DllImport("user32.dll")]
    private static extern bool EnumDisplayMonitors(nint dc, nint clip, MonitorEnumProc proc, nint data);

    [DllImport("user32.dll")]
    private static extern bool GetMonitorInfoW(nint monitor, ref MonitorInfo info);
}
