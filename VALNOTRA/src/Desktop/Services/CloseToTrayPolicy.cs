namespace VALNOTRA.Desktop.Services;

public static class CloseToTrayPolicy
{
    /// <summary>
    /// Hides only on a user close with close-to-tray on and a tray available; otherwise exits.
    /// </summary>
    public static CloseAction Decide(bool closeToTray, bool trayAvailable, CloseReason reason)
        => reason == CloseReason.UserClose && closeToTray && trayAvailable ? CloseAction.Hide : CloseAction.Exit;
}
