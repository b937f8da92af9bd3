using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.UI.Windowing;
using Microsoft.Win32;

namespace VALNOTRA.Desktop.Services;

/// <summary>
/// The single answer to CloseToTray: OFF ⇒ the window is closed and the process ends;
/// ON (with a tray available) ⇒ the window is HIDDEN and the app keeps running.
///
/// The «still running, hidden» notice fires ONCE ever (AppSettings.CloseToTrayNoticeShown) — a
/// toast on every close would be noise.
/// </summary>
public static class CloseToTrayHook
{
    private static bool _sessionHooked;

    public static void Attach(Microsoft.Maui.Controls.Window window)
    {
        try
        {
            // Session events are wired once per process, whatever the number of windows attached.
            HookSession();
            // Handler missing at construction on some launch orders ⇒ hook on arrival instead.
            window.HandlerChanged += new EventHandler((_, _) => WireAppWindow(window));
            WireAppWindow(window);
        }
        catch
        {
            // best effort: without the hook the window simply closes
        }
    }

    /// <summary>Windows shutdown / session-end must be allowed to complete: the session-ending
    /// reason is marked so OnClosing lets the close through instead of hiding.</summary>
    private static void HookSession()
    {
        if (_sessionHooked)
        {
            return;
        }

        _sessionHooked = true;
        try
        {
            // Marks the close reason before Windows closes the window, so the policy lets the
            // shutdown close through.
            SystemEvents.SessionEnding += static (_, _) => AppCloseState.Mark(CloseReason.SessionEnding);
        }
        catch
        {
            // best effort, not essential
        }
    }

    private static void WireAppWindow(Microsoft.Maui.Controls.Window window)
    {
        try
        {
            if (window.Handler?.PlatformView is not Microsoft.UI.Xaml.Window native) return;
            var appWindow = native.AppWindow;
            if (appWindow == null) return;
            appWindow.Closing -= OnClosing; // never double-wire across handler recreation
            appWindow.Closing += OnClosing;
        }
        catch (Exception e)
        {
            DesktopLog.Default.Warn("tray", $"close-to-tray hook failed: {e.Message}");
        }
    }

    private static void OnClosing(AppWindow sender, AppWindowClosingEventArgs args)
    {
        string T(string k, string en) => VALNOTRA.Desktop.Localization.LocFormat.Text(static x => VALNOTRA.Desktop.Localization.LocalizationResourceManager.Current[x], k, en);
        try
        {
            var services = IPlatformApplication.Current?.Services;
            var s = services?.GetService<AppSettings>();
            var tray = services?.GetService<TrayService>();
            // Missing settings or tray count as off and unavailable, so the window closes
            // normally.
            if (CloseToTrayPolicy.Decide(s?.CloseToTray ?? false, tray?.IsAvailable ?? false, AppCloseState.Reason)
                != CloseAction.Hide)
            {
                return; // let the close through, the process ends as before
            }

            // Cancelling the close keeps the process alive; Hide then takes the window off screen
            // and the taskbar.
            args.Cancel = true;
            sender.Hide();
            GameInstanceService.Log("[tray] window closed: hidden to the system tray (CloseToTray on)");
            // The flag is set in memory before saving, so a failed save still avoids repeating the
            // notice this session.
            if (s is { CloseToTrayNoticeShown: false })
            {
                s.CloseToTrayNoticeShown = true;
                try { services?.GetService<AppSettingsStore>()?.Save(s); }
                catch { /* best effort */ }
                tray?.Show(T("Tray_StillRunningTitle", "GarteTro is still running"),
                    T("Tray_StillRunningBody", "It was hidden to the system tray. Click the icon to open it; right-click for Quit."),
                    Dialogs.AlertLevel.Info);
            }
        }
        catch (Exception e)
        {
            // A throw out of this handler must NOT leave the window stuck: let the close go on.
            DesktopLog.Default.Warn("tray", $"close hook failed, letting the close go on: {e.Message}");
        }
    }
}
