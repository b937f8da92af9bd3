using VALNOTRA.Control;
using VALNOTRA.Desktop.Dialogs;
using VALNOTRA.Desktop.Models;
using VALNOTRA.Desktop.Services;
using VALNOTRA.Detection;
using Xunit;

namespace VALNOTRA.Tests;

public class SessionsTests
{
    internal sealed class FakeControl(Func<ControlRequest, ControlResponse> answer) : ISessionControl
    {
        public readonly List<string> Sent = new();
        private ControlResponse Do(ControlRequest r) { lock (Sent) Sent.Add(r.Opcode + " " + string.Join(" ", r.Args)); return answer(r); }
        public ControlResponse Status() => Do(new ControlRequest("STATUS"));
        public ControlResponse Login(string account, string password) => Do(new ControlRequest("LOGIN2"));
        public ControlResponse Exec(string command) => Do(new ControlRequest("EXEC", command));
        public ControlResponse EnableCombatLog() => Do(new ControlRequest("ENABLE_COMBAT_LOG"));
        public ControlResponse Relay(string target, string command) => Do(new ControlRequest("RELAY", target, command));
        public ControlResponse RunScript(string name) => Do(new ControlRequest("RUNSCRIPT", name));
        public ControlResponse Press(string key, string mode) => Do(new ControlRequest("PRESS", key, mode));
        public ControlResponse Send(ControlRequest request) => Do(request);
    }

    internal sealed class Procs(params GameProcess[] list) : IGameProcessControl
    {
        public IReadOnlyList<GameProcess> ListEverQuest2() => list;
        public void Kill(int pid) { }
    }

    internal static ControlResponse InWorld(string name, params string[] extra) =>
        ControlResponse.Okay(new[] { name, "Qeynos Harbor", "900", "1000", "400", "500", "50", "3", "schema=1" }.Concat(extra).ToArray());

    [Fact]
    public async Task Roster_refresh_classifies_sessions_from_status_perf_and_alerts()
    {
        var procs = new Procs(new GameProcess(1, "EQ2 [YS:Ann/Test]", 11), new GameProcess(2, "EQ2 [YS:Bob/Test]", 12),
            new GameProcess(3, "EQ2 [YS:Cid/Test]", 13), new GameProcess(4, "EverQuest II", 14));
        var controls = new Dictionary<int, FakeControl>
        {
            [1] = new(r => r.Opcode switch
            {
                "STATUS" => InWorld("Ann", "alerts=1"),
                "PERF" => ControlResponse.Okay("fps=60", "ft_avg=16.6"),
                "ALERTS" => ControlResponse.Okay("low-hp", "Low health", "Ann is at 10%"),
                _ => ControlResponse.Fail("?"),
            }),
            [2] = new(r => ControlResponse.Fail("control pipe not available")),
            [3] = new(r => r.Opcode == "STATUS" ? ControlResponse.Okay("Cid", "Qeynos Harbor", "1", "1", "0", "0", "50", "0") : ControlResponse.Okay()),
        };
        var roster = new SessionRoster(procs, pid => controls[pid], accountForCharacter: c => "acct-" + c, collectPerf: true);
        var alerts = new List<(int, string, ClientAlert)>();
        roster.ClientAlertsReceived += (pid, who, list) => alerts.AddRange(list.Select(a => (pid, who, a)));

        await roster.RefreshAsync();

        var byPid = roster.Entries.ToDictionary(e => e.Pid);
        Assert.Equal(new[] { 1, 2, 3 }, byPid.Keys.Order());                       // unmarked client 4 never listed
        Assert.Equal(SessionState.Populated, byPid[1].Status.State);
        Assert.Equal(SessionState.Disconnected, byPid[2].Status.State);
        Assert.Equal(SessionState.InWorld, byPid[3].Status.State);                 // positional fields 2 and 7 alone: not populated
        Assert.Equal("Bob @ Test", byPid[2].Label);
        Assert.Equal("acct-Ann", byPid[1].Account);
        Assert.Equal(60, byPid[1].Status.Perf.Fps);
        var (apid, awho, alert) = Assert.Single(alerts);
        Assert.Equal((1, "Ann", "Low health"), (apid, awho, alert.Title));
        Assert.Contains("ALERTS 0", controls[1].Sent);
        Assert.DoesNotContain(controls[3].Sent, s => s.StartsWith("ALERTS"));

        await roster.RefreshAsync();                                               // delivered alerts are acknowledged next time
        Assert.Contains("ALERTS 1", controls[1].Sent);
    }

    [Fact]
    public void Router_fans_a_command_out_to_a_link_group_only()
    {
        var links = new LinkConfigStore(Path.Combine(Directory.CreateTempSubdirectory().FullName, "links.json"), autoLoad: false);
        links.AddGroup(new LinkGroup("healers"));
        links.AddMember("healers", "Ann");
        links.AddMember("healers", "pid3");
        var c = new FakeControl(r => r.Args.Contains("fail") ? ControlResponse.Fail("nope") : ControlResponse.Okay());
        var roster = new[] { new RosterEntry(1) { Character = "Ann" }, new RosterEntry(2) { Character = "Bob" }, new RosterEntry(3) };
        var router = new SessionCommandRouter(_ => c, links);

        var r = router.Send(roster, CommandTarget.Group("healers"), "say hi");
        Assert.True(r.AllOk);
        Assert.Equal(new[] { "Ann", "pid3" }, r.Items.Select(i => i.Session));
        Assert.Equal(new[] { "EXEC say hi", "EXEC say hi" }, c.Sent);

        var none = router.Send(roster, CommandTarget.Group("tanks"), "say hi");
        Assert.False(none.AllOk);
        Assert.Equal("no member of the group is running", none.SummaryText(null));
        Assert.Equal("sent to 0/1 - Ann: nope", router.SendLines(roster[0], "fail").SummaryText(null));
    }

    private sealed class Toasts : IToastNotifier
    {
        public readonly List<string> Shown = new();
        public void Show(string title, string message, AlertLevel level) { lock (Shown) Shown.Add(title); }
    }

    [Fact]
    public async Task Health_monitor_reports_a_lost_session_and_relaunches_it_under_its_account()
    {
        var accounts = new AccountStore(Path.Combine(Directory.CreateTempSubdirectory().FullName, "a.json"), autoLoad: false);
        var acct = new Account { Name = "main", AccountName = "main" };
        acct.Characters.Add(new Character { Name = "Ann", Server = "Test" });
        accounts.AddAccount(acct);
        var monitor = new SessionHealthMonitor(alertInterval: TimeSpan.Zero);
        var toasts = new Toasts();
        var asked = new List<RelaunchRequest>();
        var alerts = new SessionAlertService(monitor, new AlertSettings { AutoRelaunchEnabled = true }, toasts, accounts,
            req => { asked.Add(req); return Task.FromResult(new RelaunchResult(true, "ok")); }, _ => false);

        var ann = new RosterEntry(7) { Character = "Ann", Server = "Test" };
        ann.Status.ApplyStatus(SessionState.Populated, "Ann", "Qeynos", 1, 1, 1, 1, 50, 3, DateTime.UtcNow);
        monitor.Observe([ann]);
        monitor.Observe([]);

        Assert.Equal(SessionHealthKind.Lost, Assert.Single(monitor.Lost).Kind);
        await alerts.LastRelaunch!;
        Assert.Equal(new RelaunchRequest("main", "Ann", "Test"), Assert.Single(asked));
        Assert.Contains("Relaunched Ann", toasts.Shown);

        // A client that is running again, or a closed one that never reached a character, is not relaunched.
        var policy = new AutoRelaunchPolicy();
        var ev = monitor.Lost[0];
        Assert.False(policy.Decide(ev, alerts.Settings, accounts, _ => true, DateTime.UtcNow).Relaunch);
        Assert.False(policy.Decide(ev with { SessionName = "pid7" }, alerts.Settings, accounts, _ => false, DateTime.UtcNow).Relaunch);
    }
}
