// Stand-in for the Windows notification-area icon (WinForms NotifyIcon, its menu and balloons) off
// Windows: no icon; balloons, the attention count and "show the window" go to the desktop log, and
// the menu's clicks come from the test or the head (Choose, Click), through the tray's own actions.
// Like the real tray, Start starts the session roster's polling.
#if !WINDOWS
namespace VALNOTRA.Desktop.Services;

public sealed partial class TrayService
{
    public bool IsAvailable => false;

    public void Start()
    {
        DesktopLog.Default.Info("tray", "no notification area here: balloons go to this log, menu clicks come from the head");
        try { _controlCenter.Start(2000); } catch (Exception e) { GameInstanceService.Log("TrayService roster poll failed: " + e.Message); }
    }

    /// <summary>The menu as the icon would show it now.</summary>
    public IReadOnlyList<TrayEntry> Menu() => TrayMenuModel.Build(ReadState(), Text);

    /// <summary>A click on the menu entry with this action (and arguments, for a launch row); false when the menu has none.</summary>
    public bool Choose(TrayAction action, string arg = "", string arg2 = "")
    {
        var entry = Menu().SelectMany(e => e.Children ?? [e]).FirstOrDefault(e => e.Action == action && e.Enabled
            && (arg.Length == 0 || string.Equals(e.Arg, arg, StringComparison.OrdinalIgnoreCase) || string.Equals(e.Arg2, arg, StringComparison.OrdinalIgnoreCase))
            && (arg2.Length == 0 || string.Equals(e.Arg2, arg2, StringComparison.OrdinalIgnoreCase)));
        if (entry is null) return false;
        DesktopLog.Default.Info("tray", $"menu: {entry.Text}");
        OnPopupChoice(entry);
        return true;
    }

    /// <summary>A left click on the icon.</summary>
    public void Click()
    {
        ShowMainWindow();
        try { NotificationClicked?.Invoke(); } catch { }
    }

    public void Show(string title, string message, VALNOTRA.Desktop.Dialogs.AlertLevel level) =>
        DesktopLog.Default.Info("tray", $"balloon ({level}): {title} - {message}");

    public void SetAttention(int count) => DesktopLog.Default.Info("tray", $"attention: {count}");

    public static bool IsMainWindowInFront() => Application.Current?.Windows.Count > 0;

    private static void ShowMainWindowCore()
    {
        if (Application.Current?.Windows.Count > 0) DesktopLog.Default.Info("tray", "main window shown");
    }

    public void Dispose() => _alerts.Dispose();
}
#endif
