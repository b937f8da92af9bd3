using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace VALNOTRA.Desktop.Services;

/// <summary>
/// A PNG of a game client's main window, scaled down to a width. Windows renders the window's own
/// surface with PrintWindow (so a covered window still yields a picture); off Windows there is no
/// window to render and every capture reports <see cref="CaptureStatus.Unsupported"/>.
/// </summary>
public sealed class WindowCaptureService
{
    public enum CaptureStatus { Ok, NoWindow, Failed, Unsupported }

    public readonly record struct CaptureResult(CaptureStatus Status, byte[]? Png);

    [StructLayout(LayoutKind.Sequential)]
    private struct RECT { public int L, T, R, B; }

    [DllImport("user32.dll")]
    private static extern bool PrintWindow(nint h, nint hdc, uint flags);

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(nint h, out RECT r);

    public CaptureResult Capture(int pid, int maxWidth)
    {
        if (!OperatingSystem.IsWindows()) return new(CaptureStatus.Unsupported, null);
        nint hwnd;
        try { using var p = Process.GetProcessById(pid); hwnd = p.MainWindowHandle; }
        catch (ArgumentException) { return new(CaptureStatus.NoWindow, null); }
        if (hwnd == nint.Zero || !GetWindowRect(hwnd, out var r) || r.R - r.L <= 0 || r.B - r.T <= 0)
            return new(CaptureStatus.NoWindow, null);
        try
        {
            int w = r.R - r.L, h = r.B - r.T;
            using var full = new Bitmap(w, h);
            using (var g = Graphics.FromImage(full))
            {
                var dc = g.GetHdc();
                try { PrintWindow(hwnd, dc, 2u); } // PW_RENDERFULLCONTENT
                finally { g.ReleaseHdc(dc); }
            }
            int tw = Math.Min(w, Math.Max(1, maxWidth)), th = Math.Max(1, (int)((long)h * tw / w));
            using var scaled = new Bitmap(full, tw, th);
            using var ms = new MemoryStream();
            scaled.Save(ms, ImageFormat.Png);
            return new(CaptureStatus.Ok, ms.ToArray());
        }
        catch (Exception) { return new(CaptureStatus.Failed, null); }
    }
}
