namespace VALNOTRA.Desktop.Services;

/// <summary>
/// What the app does on its way out (window close or tray Quit): closes the game clients it
/// marked when the settings say so, and stops the in-app automation server.
/// </summary>
public sealed class AppExitSequence(AppSettings settings, IGameProcessControl procs, McpHostService mcp)
{
    public bool WillCloseClients => settings.CloseClientsOnExit;

    public void Run(string reason)
    {
        DesktopLog.Default.Info("app", "exit: " + reason);
        if (WillCloseClients)
        {
            try { DesktopLog.Default.Info("app", $"exit: closed {MarkedClients.CloseAll(procs).Count} client(s)"); }
            catch (Exception e) { DesktopLog.Default.Warn("app", "exit: closing clients failed: " + e.Message); }
        }
        try { mcp.Stop(); } catch (Exception e) { DesktopLog.Default.Warn("app", "exit: automation server stop failed: " + e.Message); }
    }
}
