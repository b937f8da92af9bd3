using VALNOTRA.Desktop.Localization;
using VALNOTRA.Desktop.Models;

namespace VALNOTRA.Desktop.Services;

/// <summary>
/// The squad operations behind the command line (and the MCP host and session pages): launch a squad,
/// close a squad's clients, relaunch one character, list the marked clients. Closing camps first and
/// stops what is left after the grace; only marked clients are touched.
/// </summary>
public sealed class SquadOps
{
    private readonly LaunchFlow _flow;
    private readonly TeamStore _teams;
    private readonly AccountStore _accounts;
    private readonly IGameProcessControl _procs;
    private readonly Func<int, ISessionControl> _controlFor;
    private readonly Func<string, string>? _text;
    private readonly SessionHealthMonitor? _health;

    public SquadOps(LaunchFlow flow, TeamStore teams, AccountStore accounts, IGameProcessControl procs,
        Func<int, ISessionControl> controlFor, Func<string, string>? text = null, SessionHealthMonitor? health = null)
    {
        _flow = flow; _teams = teams; _accounts = accounts; _procs = procs; _controlFor = controlFor; _text = text;
        _health = health;
    }

    /// <summary>Seconds a camped client gets to exit before it is stopped.</summary>
    public int GraceSec { get; set; } = 10;
    /// <summary>The closer's pause (tests make it a no-op).</summary>
    public Action<int>? Sleep { get; set; }

    private string T(string key, string english, params object[] args) => LocFormat.Text(_text, key, english, args);

    public Task<OpResult> ExecuteAsync(CliCommand c) => c.Verb switch
    {
        CliVerb.LaunchSquad => LaunchSquadAsync(c.Arg),
        CliVerb.CloseSquad => Task.Run(() => CloseSquad(c.Arg)),
        CliVerb.Relaunch => RelaunchAsync(c.Arg),
        CliVerb.List => Task.Run(List),
        _ => Task.FromResult(new OpResult(false, T("Cli_UnknownCommand", "unknown command"))),
    };

    public async Task<OpResult> LaunchSquadAsync(string name)
    {
        var team = _teams.FindTeam(name);
        if (team is null) return new OpResult(false, T("Cli_NoSquadFmt", "no squad named '{0}'", name));
        var report = await _flow.LaunchTeamAsync(team).ConfigureAwait(false);
        return new OpResult(report.AllOk, report.FatalError ?? report.SummaryText(_text));
    }

    /// <summary>Closes the character's client when it runs, then launches it again as its squad member
    /// (or, outside any squad, under the saved account that holds it).</summary>
    public async Task<OpResult> RelaunchAsync(string character)
    {
        var member = _teams.Teams.SelectMany(t => t.Members)
            .FirstOrDefault(m => string.Equals(m.CharacterName, character, StringComparison.OrdinalIgnoreCase));
        if (member is null)
        {
            var acct = _accounts.Accounts.FirstOrDefault(a => a.Characters.Any(c => string.Equals(c.Name, character, StringComparison.OrdinalIgnoreCase)));
            if (acct is null) return new OpResult(false, T("Cli_NoCharacterFmt", "'{0}' is in no squad and under no saved account", character));
            member = new TeamMember { AccountName = acct.Name, CharacterName = character };
        }
        var running = ClientsOf(new[] { member.CharacterName });
        if (running.Count > 0) await Task.Run(() => Close(running)).ConfigureAwait(false);
        var team = new Team { Name = member.CharacterName };
        team.Members.Add(new TeamMember { AccountName = member.AccountName, CharacterName = member.CharacterName });
        var report = await _flow.LaunchCharacterAsync(team).ConfigureAwait(false);
        return new OpResult(report.AllOk, report.FatalError ?? report.SummaryText(_text));
    }

    public OpResult CloseSquad(string name)
    {
        var team = _teams.FindTeam(name);
        if (team is null) return new OpResult(false, T("Cli_NoSquadFmt", "no squad named '{0}'", name));
        var pids = ClientsOf(team.Members.Select(m => m.CharacterName));
        if (pids.Count == 0) return new OpResult(true, T("Cli_SquadNotRunningFmt", "no client of squad '{0}' is running", team.Name));
        var r = Close(pids);
        int closed = r.Exited.Count + r.Forced.Count + r.ForcedSwimming.Count;
        return new OpResult(closed == pids.Count, T("Cli_ClosedFmt", "closed {0} of {1} client(s) of squad '{2}'", closed, pids.Count, team.Name));
    }

    /// <summary>One line per marked client: pid, character @ server and its phase from STATUS.</summary>
    public OpResult List()
    {
        var lines = MarkedClients.Find(_procs).OrderBy(p => p.Pid).Select(p =>
        {
            var (server, character) = MarkedClients.ParseMarker(p.WindowTitle);
            VALNOTRA.Control.ControlResponse? st = null;
            try { st = _controlFor(p.Pid).Status(); } catch { }
            var who = character.Length > 0 ? character + " @ " + (server.Length > 0 ? server : "?") : T("Cli_NotLoggedIn", "(not logged in)");
            return $"{p.Pid}\t{who}\t{RosterEntry.PhaseText(SessionStateClassifier.Classify(true, st), _text)}";
        }).ToList();
        return new OpResult(true, lines.Count == 0 ? T("Cli_NoClients", "no marked clients running") : string.Join(Environment.NewLine, lines));
    }

    private HashSet<int> ClientsOf(IEnumerable<string> characters)
    {
        var want = characters.Where(c => !string.IsNullOrWhiteSpace(c)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return MarkedClients.Find(_procs).Where(p => want.Contains(MarkedClients.ParseMarker(p.WindowTitle).Character)).Select(p => p.Pid).ToHashSet();
    }

    private MarkedClientCloser.Result Close(HashSet<int> pids)
    {
        // The exits are announced first, so the health watch logs them as closes (no lost-session
        // alert, no auto-relaunch); a client still running afterwards is withdrawn.
        foreach (var pid in pids) _health?.ExpectExit(pid);
        var r = MarkedClientCloser.Close(_procs, pids,
            pid => { try { return _controlFor(pid).Exec("camp desktop").Ok; } catch { return false; } },
            Sleep, GraceSec, m => DesktopLog.Default.Info("squad-ops", m),
            pid => { try { return SwimmingProbe.Probe(_controlFor(pid)); } catch { return null; } });
        foreach (var pid in pids.Where(p => !r.Exited.Contains(p) && !r.Forced.Contains(p) && !r.ForcedSwimming.Contains(p)))
            _health?.CancelExpectedExit(pid);
        return r;
    }
}
