using System.Collections.Specialized;
using VALNOTRA.Desktop.Models;
using VALNOTRA.Desktop.Services;
using VALNOTRA.Detection;
using VALNOTRA.MultiBox.Windows;
using Xunit;

namespace VALNOTRA.Tests;

// Shares a collection with PayloadTests: each sets process-wide variables the other's payloads read
// (YS_FLEET_RELAY_PIPE, YS_WINDOW_TABLE here; YS_LOCAL_STATE_DIR there, inherited by launched clients).
[Collection(nameof(LaunchTests))]
public class LaunchTests
{
    private static readonly string GameDir = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory,
        "../../../../../stubs/GameClient/bin", new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name, "net10.0"));

    private sealed class NoMover : IWindowMover { public bool Move(nint hwnd, int x, int y, int width, int height) => true; }

    private sealed class CountingInjector : IGameInjector
    {
        public int Calls;
        public (bool, int, string) LaunchAndInject(string exe, string dll) { Calls++; return (false, 0, "no"); }
    }

    private sealed class Procs(params GameProcess[] list) : IGameProcessControl
    {
        public List<GameProcess> List = list.ToList();
        public List<int> Killed = new();
        public IReadOnlyList<GameProcess> ListEverQuest2() => List.ToList();
        public void Kill(int pid) { Killed.Add(pid); List.RemoveAll(p => p.Pid == pid); }
    }

    private static (Team, AccountStore) Squad(string name, params (string Login, string Character, string Server)[] members)
    {
        var accounts = new AccountStore(Path.Combine(Directory.CreateTempSubdirectory().FullName, "accounts.json"), autoLoad: false);
        var team = new Team { Name = name };
        foreach (var m in members)
        {
            var a = new Account { Name = m.Login, AccountName = m.Login, Password = "pw-" + m.Login };
            a.Characters.Add(new Character { Name = m.Character, Server = m.Server });
            accounts.AddAccount(a);
            team.Members.Add(new TeamMember { AccountName = m.Login, CharacterName = m.Character });
        }
        return (team, accounts);
    }

    private static TeamLaunchCoordinator Coordinator(IGameInjector injector, IGameProcessControl procs, Func<string, bool>? fileExists = null) =>
        new(injector, pid => ControlClientAdapter.ForPid(pid), procs, new SquadRelayManager(setEnv: _ => { }), null!, fileExists: fileExists);

    [Fact]
    public void Squad_launch_starts_stand_in_clients_with_the_payload_and_walks_each_member_to_in_world()
    {
        Environment.SetEnvironmentVariable("YS_WINDOW_TABLE", Directory.CreateTempSubdirectory("windows").FullName);
        var procs = new StandInGameProcessControl();
        var (team, accounts) = Squad("Alpha", ("acct1", "Ann", "Test"), ("acct2", "Bob", "Test"));
        var plan = TeamLauncher.BuildPlan(team, accounts);
        // Not a sample-data run, whatever data folder another test class has set for the process.
        using var relay = new SquadRelayManager { SampleDataRun = () => false };
        var hosted = relay.Apply(true, "valnotra-relay-" + Environment.ProcessId);
        Assert.True(hosted.Hosting, hosted.Error);   // the squad relay hosts on Linux pipes too
        var coordinator = new TeamLaunchCoordinator(new StandInGameInjector(), pid => ControlClientAdapter.ForPid(pid), procs, relay, null!);
        var stages = new Dictionary<string, List<LaunchStage>>();
        coordinator.Rows.CollectionChanged += (_, e) =>
        {
            foreach (LaunchRow r in e.NewItems ?? new List<LaunchRow>())
            {
                var seen = stages[r.Character] = [r.Stage];
                r.PropertyChanged += (_, p) => { if (p.PropertyName == nameof(LaunchRow.Stage) && seen[^1] != r.Stage) seen.Add(r.Stage); };
            }
        };
        var log = new List<string>();
        try
        {
            var report = coordinator.Run(team, plan, new TeamLaunchSettings
            {
                ExePath = Path.Combine(GameDir, "GameClient"), DllPath = Path.Combine(GameDir, "payload", "VALNOTRA.Payload.dll"),
                InWorldTimeoutSec = 60, InterLaunchDelayMs = 0, StepMs = 200, ApplyLayout = false,
            }, new NoMover(), _ => 0, log.Add);

            Assert.True(report.AllOk, report.Summary + " | " + string.Join(" | ", log));
            Assert.Equal(2, report.InWorld);
            Assert.True(report.Relay!.Hosting);
            Assert.All(coordinator.LastLaunched, m => Assert.True(m.LoginSent));
            var expected = new[] { LaunchStage.Pending, LaunchStage.Launching, LaunchStage.Injected, LaunchStage.AtLogin, LaunchStage.LoggingIn, LaunchStage.WaitingInWorld, LaunchStage.InWorld };
            Assert.Equal(expected, stages["Ann"]);
            Assert.Equal(expected, stages["Bob"]);
            Assert.DoesNotContain(log, l => l.Contains("pw-acct1"));

            // The marker of each started client names its member; a second run skips them as already running.
            var running = MarkedClients.Find(procs).Select(p => MarkedClients.ParseMarker(p.WindowTitle).Character).Order();
            Assert.Equal(new[] { "Ann", "Bob" }, running);
            Assert.Equal(2, coordinator.CheckAlreadyRunning(plan).Count);
        }
        finally
        {
            foreach (var p in coordinator.LastLaunched) procs.Kill(p.Pid);
        }
    }

    [Fact]
    public void Preflight_refuses_a_missing_game_before_any_client_is_started()
    {
        var (team, accounts) = Squad("Alpha", ("acct1", "Ann", "Test"));
        var injector = new CountingInjector();
        var c = Coordinator(injector, new Procs(), _ => false);
        var report = c.Run(team, TeamLauncher.BuildPlan(team, accounts), new TeamLaunchSettings { ExePath = "/no/EverQuest2.exe", DllPath = "/no/x.dll" }, new NoMover(), _ => 0);

        Assert.Equal(LaunchReportKind.Aborted, report.Kind);
        Assert.Contains("Game executable not found", report.FatalError);
        Assert.Equal(0, injector.Calls);
        Assert.All(c.Rows, r => Assert.Equal(LaunchStage.Failed, r.Stage));
    }

    [Fact]
    public void Validator_blocks_shared_logins_and_missing_passwords_and_warns_on_mixed_servers()
    {
        var (team, accounts) = Squad("Alpha", ("acct1", "Ann", "Test"), ("acct2", "Bob", "Other"));
        team.Members.Add(new TeamMember { AccountName = "acct1", CharacterName = "Ann" });
        accounts.FindAccount("acct2")!.Password = "";
        var issues = TeamLaunchValidator.Check(team, TeamLauncher.BuildPlan(team, accounts));

        Assert.Equal(new[] { TeamLaunchIssueCode.NoPassword, TeamLaunchIssueCode.DuplicateStationLogin },
            issues.Where(i => i.IsBlocker).Select(i => i.Code));
        Assert.Contains(issues, i => i.Code == TeamLaunchIssueCode.MixedServers && !i.IsBlocker);
        Assert.Equal("squad 'Empty' has no members", Assert.Single(TeamLaunchValidator.Check(new Team { Name = "Empty" }, [])).Message);
    }

    [Fact]
    public void Marked_clients_only_are_killed_and_the_closer_camps_then_forces_the_rest()
    {
        var procs = new Procs(new GameProcess(10, "EverQuest II [YS:Ann/Test]", 1), new GameProcess(11, "EverQuest II", 2),
            new GameProcess(12, "EverQuest II [YS:Bob/Test]", 3), new GameProcess(13, "x [YS:Cid/Test]", 4));
        Assert.Equal(("Test", "Ann"), MarkedClients.ParseMarker("EverQuest II [YS:Ann/Test]"));
        Assert.False(MarkedClients.KillIfMarked(procs, 11));

        // Ann camps and leaves; Bob's camp is refused, so he is stopped after the grace; Cid swims.
        var r = MarkedClientCloser.Close(procs, [10, 11, 12, 13],
            pid => { if (pid == 10) procs.List.RemoveAll(p => p.Pid == 10); return pid == 10; },
            _ => { }, 2, _ => { }, pid => pid == 13);

        Assert.Equal([10], r.Exited);
        Assert.Equal([12], r.Forced);
        Assert.Equal([13], r.ForcedSwimming);
        Assert.Equal(new[] { 13, 12 }, procs.Killed);
    }
}
