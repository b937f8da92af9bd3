using VALNOTRA.Mcp;

namespace VALNOTRA.Desktop.Services;

/// <summary>Stops owned game clients for the in-app automation host.</summary>
public interface IClientStopper
{
    ClientStopResult Stop(IReadOnlyList<OwnedClient> targets);
}

/// <summary>
/// Stops owned clients through the app's game process control: a pid no longer among the game
/// processes is gone, one that cannot be killed is refused.
/// </summary>
public sealed class InAppClientStopper(IGameProcessControl procs) : IClientStopper
{
    public ClientStopResult Stop(IReadOnlyList<OwnedClient> targets)
    {
        var running = procs.ListEverQuest2().Select(p => p.Pid).ToHashSet();
        List<int> stopped = new(), gone = new(), refused = new();
        foreach (var t in targets)
        {
            if (!running.Contains(t.Pid)) { gone.Add(t.Pid); continue; }
            try { procs.Kill(t.Pid); stopped.Add(t.Pid); }
            catch (Exception e)
            {
                DesktopLog.Default.Warn("mcp", $"stop pid {t.Pid} ({t.Character}) failed: {e.Message}");
                refused.Add(t.Pid);
            }
        }
        return new ClientStopResult(stopped, gone, refused);
    }
}
