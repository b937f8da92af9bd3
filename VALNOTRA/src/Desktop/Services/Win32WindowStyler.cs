/*
 * Applies a layout style to another window through user32: borderless at the given bounds,
 * maximized, or unchanged for any other style. It can also raise a window to the top of the Z
 * order without activating it. Both methods return false for a zero handle, for a handle that is
 * no longer a window, or on an exception.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using VALNOTRA.MultiBox.Windows;

namespace VALNOTRA.Desktop.Services;

[SupportedOSPlatform("windows")]
public sealed class Win32WindowStyler : IWindowStyler
{
    // 运行时 64 位窗口基座: GetWindowLong* 在 64 位上不截断; Set* 不自刷新框架
    // (显式随 SWP_FRAMECHANGED 刷一次, 清掉非客户区残边)
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")] private static extern nint GetWindowLongPtr(nint hWnd, int nIndex);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")] private static extern nint SetWindowLongPtr(nint hWnd, int nIndex, nint dwNewLong);
    [DllImport("user32.dll")] private static extern bool IsWindow(nint hWnd);
    [DllImport("user32.dll")] private static extern bool IsZoomed(nint hWnd);
    [DllImport("user32.dll")] private static extern bool ShowWindow(nint hWnd, int nCmdShow);
    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(nint hWnd, nint hWndInsertAfter,
        int X, int Y, int cx, int cy, uint uFlags);

    /// <summary>
    /// Index of the window style value for GetWindowLongPtr and SetWindowLongPtr.
    /// </summary>
    private const int GWL_STYLE = -16;
    private const long WS_CAPTION = 0x00C00000L;
    private const long WS_THICKFRAME = 0x00040000L;
    private const long WS_SYSMENU = 0x00080000L;
    private static readonly nint HWND_TOP = nint.Zero;
    private const uint SWP_NOZORDER = 0x0004;
    private const uint SWP_NOACTIVATE = 0x0010;
    private const uint SWP_FRAMECHANGED = 0x0020;
    private const uint SWP_NOMOVE = 0x0002;
    private const uint SWP_NOSIZE = 0x0001;
    private const int SW_MAXIMIZE = 3;

    /// <summary>按布局样式设置目标窗口: 无边框(按给定位置大小)或最大化。仅表现层; 失败返 false。</summary>
    public bool ApplyStyle(nint hwnd, LayoutWindowStyle style, WindowBounds bounds)
    {
        if (hwnd == nint.Zero) return false;
        try
        {
            if (!IsWindow(hwnd)) return false;
            switch (style)
            {
                case LayoutWindowStyle.Borderless:
                    // Clears only the caption, thick frame and system menu bits and keeps all
                    // other bits, e.g. 0x10C40000 becomes 0x10000000.
                    var cur = GetWindowLongPtr(hwnd, GWL_STYLE).ToInt64();
                    SetWindowLongPtr(hwnd, GWL_STYLE, (nint)(cur & ~(WS_CAPTION | WS_THICKFRAME | WS_SYSMENU)));
                    // NOZORDER makes the HWND_TOP argument ignored here; the result is
                    // SetWindowPos's own.
                    return SetWindowPos(hwnd, HWND_TOP, bounds.X, bounds.Y, bounds.Width, bounds.Height,
                        SWP_FRAMECHANGED | SWP_NOZORDER | SWP_NOACTIVATE);
                case LayoutWindowStyle.Maximized:
                    // ShowWindow reports the earlier visibility rather than success, so IsZoomed
                    // also counts a window that ends up maximized.
                    return ShowWindow(hwnd, SW_MAXIMIZE) || IsZoomed(hwnd);
                default:
                    // Other styles need no change and count as success.
                    return true;
            }
        }
        catch
        {
            return false;
        }
    }

    /// <summary>把窗口置于 Z 序顶部: SWP_NOSIZE|NOMOVE|NOACTIVATE。</summary>
    public bool BringToTop(nint hwnd)
    {
        if (hwnd == nint.Zero) return false;
        try
        {
            // IsWindow short-circuits, so a handle that is no longer a window returns false
            // without calling SetWindowPos.
            return IsWindow(hwnd) &&
                SetWindowPos(hwnd, HWND_TOP, 0, 0, 0, 0,
                    SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);
        }
        catch
        {
            return false;
        }
    }
}
