// Stand-in for the Windows notification-area icon (WinForms NotifyIcon, its menu and balloons) off
// Windows: no icon; balloons and the attention count go to the desktop log. Like the real tray,
// Start starts the session roster's polling and the session alerts it owns.
using VALNOTRA.Desktop.Dialogs;
using VALNOTRA.Desktop.ViewModels;

namespace VALNOTRA.Desktop.Services;

public sealed class TrayService : IToastNotifier, IDisposable
{
    private readonly SessionAlertService _alerts;
    private readonly ControlCenterViewModel _controlCenter;

    public TrayService(AlertSettings settings, AlertSettingsStore store,
        ControlCenterViewModel controlCenter,
        Func<TrayService, SessionAlertService> alertsFactory)
    {
        _controlCenter = controlCenter;
        _alerts = alertsFactory(this);
    }

    public bool IsAvailable => false;

    public event Action? NotificationClicked;

    public void Start()
    {
        DesktopLog.Default.Info("tray", "no notification area here: balloons go to this log");
        try { _controlCenter.Start(2000); } catch (Exception e) { GameInstanceService.Log("TrayService roster poll failed: " + e.Message); }
    }

    public void Show(string title, string message, AlertLevel level) =>
        DesktopLog.Default.Info("tray", $"balloon ({level}): {title} - {message}");

    public void SetAttention(int count) => DesktopLog.Default.Info("tray", $"attention: {count}");

    public static bool IsMainWindowInFront() => Application.Current?.Windows.Count > 0;

    public static void ShowMainWindow() { }

    public static Task<bool> ShowMainWindowAsync(TimeSpan timeout) => Task.FromResult(Application.Current?.Windows.Count > 0);

    public void Dispose() => _alerts.Dispose();
}
