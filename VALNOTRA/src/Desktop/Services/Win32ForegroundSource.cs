/*
 * Supplies the handle of the window that currently has the foreground, read live from user32 on
 * every call.
 */
using System;
using System.Runtime.InteropServices;

namespace VALNOTRA.Desktop.Services;

/// <summary>The one live user32 foreground-window read.</summary>
public sealed class Win32ForegroundSource : IForegroundSource
{
    [DllImport("user32.dll", SetLastError = false)]
    private static extern nint GetForegroundWindow();

    public nint Foreground() => GetForegroundWindow();
}
