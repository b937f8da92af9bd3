using VALNOTRA.MultiBox.Windows;

namespace VALNOTRA.Desktop.Services;

/// <summary>
/// The OS seams the composition root wires in: the Windows implementations on Windows, the stand-ins
/// of stubs/Desktop elsewhere (they drive stubs/GameClient through the stand-in window table).
/// </summary>
public static class DesktopPlatform
{
    public static IGameInjector Injector() =>
        OperatingSystem.IsWindows() ? new EverQuestInjector() : new StandInGameInjector();

    public static IGameProcessControl Processes() =>
        OperatingSystem.IsWindows() ? new ProcessGameProcessControl() : new StandInGameProcessControl();

    public static IWindowMover WindowMover() =>
        OperatingSystem.IsWindows() ? new Win32WindowMover() : new StandInWindows();

    public static IWindowStyler WindowStyler() =>
        OperatingSystem.IsWindows() ? new Win32WindowStyler() : new StandInWindows();

    public static IForegroundSource Foreground() =>
        OperatingSystem.IsWindows() ? new Win32ForegroundSource() : new StandInWindows();

    public static IWindowFocuser Focuser() =>
        OperatingSystem.IsWindows() ? new NativeWindowFocuser() : new StandInWindows();

    /// <summary>The tray's toasts on Windows; a log line elsewhere (or when there is no tray).</summary>
    public static IToastNotifier Toasts(IToastNotifier? tray) =>
        OperatingSystem.IsWindows() && tray is not null ? tray : new LogToastNotifier();

    public static IProcessMetrics Metrics() => SystemProcessMetrics.Instance;
}
