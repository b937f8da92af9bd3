using VALNOTRA.Control;
using VALNOTRA.Desktop.Localization;
using VALNOTRA.Detection;

namespace VALNOTRA.Desktop.Services;

/// <summary>
/// Game clients this app launched carry a marker in their window title, <c>[YS:Character/Server]</c>
/// (stamped by the payload; empty parts before login). Only marked clients are ever listed, closed or
/// killed; each check reads the live process list, because a pid can be reused by something else.
/// </summary>
public static class MarkedClients
{
    public const string Open = "[YS:";

    public static bool IsMarked(GameProcess p) => MarkerSpan(p.WindowTitle) is not null;

    /// <summary>(server, character) named by the marker; empty strings when there is none.</summary>
    public static (string Server, string Character) ParseMarker(string? title)
    {
        var body = MarkerSpan(title);
        if (body is null) return ("", "");
        int slash = body.IndexOf('/');
        return slash < 0 ? ("", body.Trim()) : (body[(slash + 1)..].Trim(), body[..slash].Trim());
    }

    private static string? MarkerSpan(string? title)
    {
        var t = title ?? "";
        int a = t.IndexOf(Open, StringComparison.Ordinal);
        if (a < 0) return null;
        int end = t.IndexOf(']', a);
        return end < 0 ? null : t[(a + Open.Length)..end];
    }

    public static IReadOnlyList<GameProcess> Find(IGameProcessControl procs) => procs.ListEverQuest2().Where(IsMarked).ToList();

    /// <summary>Kills <paramref name="pid"/> only if it is, right now, a marked client.</summary>
    public static bool KillIfMarked(IGameProcessControl procs, int pid)
    {
        if (!Find(procs).Any(p => p.Pid == pid)) return false;
        procs.Kill(pid);
        return true;
    }

    /// <summary>Kills every marked client; returns the ones it killed.</summary>
    public static IReadOnlyList<GameProcess> CloseAll(IGameProcessControl procs)
    {
        var marked = Find(procs);
        foreach (var p in marked) procs.Kill(p.Pid);
        return marked;
    }

    /// <summary>Plan members whose exact character and server already have a marked client.</summary>
    public static IReadOnlyList<RunningClientCollision> FindAlreadyRunning(IReadOnlyList<GameProcess> running, IReadOnlyList<TeamLaunchItem> plan)
    {
        var list = new List<RunningClientCollision>();
        var marked = running.Where(IsMarked).Select(p => (p.Pid, Marker: ParseMarker(p.WindowTitle))).ToList();
        foreach (var it in plan)
        {
            if (string.IsNullOrWhiteSpace(it.CharacterName)) continue;
            var hit = marked.FirstOrDefault(m =>
                string.Equals(m.Marker.Character, it.CharacterName.Trim(), StringComparison.OrdinalIgnoreCase)
                && string.Equals(m.Marker.Server, it.Server.Trim(), StringComparison.OrdinalIgnoreCase));
            if (hit.Pid != 0) list.Add(new RunningClientCollision(it, hit.Pid));
        }
        return list;
    }
}

/// <summary>A plan member that already has a running marked client.</summary>
public sealed record RunningClientCollision(TeamLaunchItem Item, int Pid)
{
    public string MessageText(Func<string, string>? text)
        => LocFormat.Text(text, "Launch_AlreadyRunningFmt", "'{0}' is already running (pid {1}); close it first or launch without it", Item.CharacterName, Pid);
}

/// <summary>Closes marked clients gracefully: camp each one, give them the grace to exit, then kill
/// the rest. A swimming character cannot camp, so its client is stopped at once.</summary>
public static class MarkedClientCloser
{
    public sealed record Result(IReadOnlySet<int> Exited, IReadOnlySet<int> Forced, IReadOnlySet<int> ForcedSwimming);

    /// <summary>The marked clients among <paramref name="pids"/>.</summary>
    public static IReadOnlyList<GameProcess> Select(IGameProcessControl procs, HashSet<int> pids)
        => MarkedClients.Find(procs).Where(p => pids.Contains(p.Pid)).ToList();

    public static Result Close(IGameProcessControl procs, HashSet<int> pids, Func<int, bool> camp, Action<int>? sleep,
        int graceSec, Action<string> log, Func<int, bool?> swimming)
    {
        sleep ??= Thread.Sleep;
        var exited = new HashSet<int>();
        var forced = new HashSet<int>();
        var swim = new HashSet<int>();
        var waiting = new List<int>();
        foreach (var p in Select(procs, pids))
        {
            if (swimming(p.Pid) == true)
            {
                log($"pid {p.Pid}: swimming, cannot camp; stopping the client");
                procs.Kill(p.Pid);
                swim.Add(p.Pid);
                continue;
            }
            log(camp(p.Pid) ? $"pid {p.Pid}: camp sent" : $"pid {p.Pid}: camp not accepted; stopped after the grace");
            waiting.Add(p.Pid);
        }
        // Polled once a second for the grace; a client gone from the list has exited by itself.
        for (int s = 0; waiting.Count > 0; s++)
        {
            var live = procs.ListEverQuest2().Select(p => p.Pid).ToHashSet();
            foreach (var pid in waiting.Where(pid => !live.Contains(pid)).ToList()) { exited.Add(pid); waiting.Remove(pid); }
            if (waiting.Count == 0 || s >= Math.Max(0, graceSec)) break;
            sleep(1000);
        }
        foreach (var pid in waiting.ToList())
            if (MarkedClients.KillIfMarked(procs, pid)) { forced.Add(pid); log($"pid {pid}: still running after {graceSec} s; stopped"); }
        return new Result(exited, forced, swim);
    }
}

/// <summary>Asks a client whether its character is swimming (the game refuses to camp then).</summary>
public static class SwimmingProbe
{
    /// <summary>True/false from the client's answer; null when it cannot tell.</summary>
    public static bool? Probe(ISessionControl control)
    {
        var r = control.Send(new ControlRequest(ControlOpcodes.Eval, "${Me.IsSwimming}"));
        if (!r.Ok) return null;
        return (r.Field(0) ?? "").Trim().ToUpperInvariant() switch
        {
            "TRUE" or "1" => true,
            "FALSE" or "0" => false,
            _ => null,
        };
    }
}
