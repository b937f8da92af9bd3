/*
 * Moves and resizes another window through user32. It returns false for a zero handle, for a
 * handle that is no longer a window, or on any exception.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using VALNOTRA.MultiBox.Windows;

namespace VALNOTRA.Desktop.Services;

[SupportedOSPlatform("windows")]
public sealed class Win32WindowMover : IWindowMover
{
    private const uint SWP_NOZORDER = 0x0004;
    private const uint SWP_NOACTIVATE = 0x0010;
    private const int SW_RESTORE = 9;

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(nint hWnd, nint hWndInsertAfter,
        int X, int Y, int cx, int cy, uint uFlags);

    [DllImport("user32.dll")]
    private static extern bool IsWindow(nint hWnd);

    [DllImport("user32.dll")]
    private static extern bool IsIconic(nint hWnd);

    [DllImport("user32.dll")]
    private static extern bool IsZoomed(nint hWnd);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(nint hWnd, int nCmdShow);

    public bool Move(nint hwnd, int x, int y, int width, int height)
    {
        if (hwnd == nint.Zero) return false;
        try
        {
            if (!IsWindow(hwnd)) return false;
            // A minimized or maximized window is restored first so that the given bounds apply to
            // its restored placement.
            if (IsIconic(hwnd) || IsZoomed(hwnd)) ShowWindow(hwnd, SW_RESTORE);
            // NOZORDER and NOACTIVATE keep the stacking order and focus unchanged; the result is
            // SetWindowPos's own.
            return SetWindowPos(hwnd, nint.Zero, x, y, width, height, SWP_NOZORDER | SWP_NOACTIVATE);
        }
        catch
        {
            return false;
        }
    }
}
