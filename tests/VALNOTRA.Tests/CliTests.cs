using Microsoft.Extensions.DependencyInjection;
using VALNOTRA.Control;
using VALNOTRA.Desktop.Models;
using VALNOTRA.Desktop.Services;
using VALNOTRA.Detection;
using VALNOTRA.MultiBox.Windows;
using Xunit;

namespace VALNOTRA.Tests;

public class CliTests
{
    private sealed class NoInjector : IGameInjector
    {
        public (bool, int, string) LaunchAndInject(string exe, string dll) => (false, 0, "no game here");
    }

    private sealed class NoMover : IWindowMover { public bool Move(nint hwnd, int x, int y, int width, int height) => true; }

    [Fact]
    public void Parse_takes_one_verb_with_its_name_and_a_result_file_anywhere()
    {
        Assert.Equal(new CliCommand(CliVerb.List, "", "out.txt"), CliCommand.Parse(["--result-file", "out.txt", "--list"], out var e));
        Assert.Null(e);
        Assert.Equal(new CliCommand(CliVerb.Relaunch, "Ann"), CliCommand.Parse(["--relaunch=Ann"], out _));
        Assert.Equal(CliVerb.None, CliCommand.Parse(["--launch-squad"], out e)!.Verb);
        Assert.Equal("--launch-squad needs a name", e);
        CliCommand.Parse(["--list", "--close-squad", "A"], out e);
        Assert.Equal("give one command at a time", e);
        Assert.Null(CliCommand.Parse(["--verbose"], out _));
    }

    [Fact]
    public async Task Pipe_round_trip_runs_list_and_launch_through_squad_ops()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var procs = new SessionsTests.Procs(new GameProcess(41, "EQ2 [YS:Ann/Test]", 1), new GameProcess(42, "EverQuest II", 2));
        var control = new SessionsTests.FakeControl(_ => SessionsTests.InWorld("Ann"));
        var accounts = new AccountStore(Path.Combine(dir, "accounts.json"), autoLoad: false);
        var teams = new TeamStore(Path.Combine(dir, "teams.json"), autoLoad: false);
        var coordinator = new TeamLaunchCoordinator(new NoInjector(), _ => control, procs, new SquadRelayManager(setEnv: _ => { }), null!, fileExists: _ => true);
        var flow = new LaunchFlow(coordinator, accounts, new GlobalConfig { GameExePath = "game", NativeDllPath = "payload.dll" }, procs, new NoMover());
        var ops = new SquadOps(flow, teams, accounts, procs, _ => control);
        var pipe = "valnotra-cli-test-" + Guid.NewGuid().ToString("N")[..8];
        using var cts = new CancellationTokenSource();
        var server = Task.Run(() => CliPipe.Serve(ops.ExecuteAsync, cts.Token, pipe));

        Assert.Equal("ok: 41\tAnn @ Test\tIn world", await CliPipe.TrySendAsync(new CliCommand(CliVerb.List), pipe, 30000, 30000));
        Assert.Equal("error: no squad named 'Nope'", await CliPipe.TrySendAsync(new CliCommand(CliVerb.LaunchSquad, "Nope"), pipe, 5000, 30000));
        cts.Cancel();
    }
}

/// <summary>The app's own wiring (MauiProgram.AddServices) with the stand-in game; runs alone, as the launch sets
/// process-wide variables.</summary>
[Collection(nameof(ViewModelsTests))]
public class CliSquadTests
{
    private static readonly string GameDir = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory,
        "../../../../../stubs/GameClient/bin", new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name, "net10.0"));

    [Fact]
    public async Task Cli_verbs_through_the_pipe_launch_a_two_character_squad_into_its_layout_list_and_close_it()
    {
        var dir = Directory.CreateTempSubdirectory("ys-cli-").FullName;
        string P(string f) => Path.Combine(dir, f);
        Environment.SetEnvironmentVariable("YS_WINDOW_TABLE", P("windows"));
        var s = new ServiceCollection();
        VALNOTRA.Desktop.MauiProgram.AddServices(s);
        var links = new LinkConfigStore(P("links.json"));
        links.Config.FleetRelayPipeName = "valnotra-relay-" + Guid.NewGuid().ToString("N")[..8];
        var accounts = new AccountStore(P("accounts.json"), autoLoad: false);
        var teams = new TeamStore(P("teams.json"), autoLoad: false);
        var layouts = new LayoutStore(P("layouts.json"), autoLoad: false);
        foreach (var o in new object[] { links, accounts, teams, layouts, new AppSettings { WaitBetweenCharactersSec = 0 },
                     new GlobalConfig { GameExePath = Path.Combine(GameDir, "GameClient"), NativeDllPath = Path.Combine(GameDir, "payload", "VALNOTRA.Payload.dll") } })
            s.AddSingleton(o.GetType(), o);
        s.AddSingleton<IUiDispatcher>(InlineUiDispatcher.Instance);
        using var sp = s.BuildServiceProvider();
        T Get<T>() where T : notnull => sp.GetRequiredService<T>();

        var pair = new SavedLayout { Name = "Pair" };
        pair.Slots.Add(new LayoutSlot { Name = "1", Width = 0.5, Height = 1 });
        pair.Slots.Add(new LayoutSlot { Name = "2", X = 0.5, Width = 0.5, Height = 1 });
        layouts.AddLayout(pair);
        var team = new Team { Name = "Alpha", LayoutName = "Pair" };
        foreach (var (login, ch) in new[] { ("acct1", "Ann"), ("acct2", "Bob") })
        {
            var a = new Account { Name = login, AccountName = login, Password = "pw-" + login };
            a.Characters.Add(new Character { Name = ch, Server = "Test" });
            accounts.AddAccount(a);
            team.Members.Add(new TeamMember { AccountName = login, CharacterName = ch });
        }
        teams.AddTeam(team);

        var pipe = "valnotra-cli-test-" + Guid.NewGuid().ToString("N")[..8];
        using var cts = new CancellationTokenSource();
        _ = Task.Run(() => CliPipe.Serve(Get<SquadOps>().ExecuteAsync, cts.Token, pipe));
        Task<string?> Send(CliVerb v, string arg = "") => CliPipe.TrySendAsync(new CliCommand(v, arg), pipe, 5000, 180_000);
        var health = Get<SessionHealthMonitor>();
        try
        {
            Assert.Equal("ok: Squad 'Alpha': launched 2/2, in world 2/2", await Send(CliVerb.LaunchSquad, "Alpha"));
            Assert.True(Get<SquadRelayManager>().Status.Hosting);
            var windows = new StandInGameProcessControl().ListEverQuest2().Select(p => StandInWindowRows.Find(p.Hwnd)!).OrderBy(r => r.X).ToList();
            Assert.Equal(new[] { ("EverQuest II [YS:Ann/Test]", 0, 960), ("EverQuest II [YS:Bob/Test]", 960, 960) }, windows.Select(w => (w.Title, w.X, w.Width)));
            var list = await Send(CliVerb.List);
            Assert.Equal(2, list!.Split('\n').Count(l => l.Contains("@ Test\tIn world")));
            var roster = Get<SessionRoster>();
            await roster.RefreshAsync();
            Assert.Equal(new[] { "Ann", "Bob" }, roster.Entries.Select(e => e.Character).Order());
            // The roster collects PERF, and the arranger puts a moved window back on its slot.
            Assert.All(roster.Entries, e => Assert.True(e.Status.Perf.Available, e.Status.Perf.Error));
            var ann = roster.Entries.Single(e => e.Character == "Ann");
            Get<IWindowMover>().Move(ann.Hwnd, 100, 50, 640, 480);
            Get<LayoutArranger>().Arrange(team);
            Assert.Equal((0, 0, 960, 1080), StandInWindowRows.Find(ann.Hwnd) is { } row ? (row.X, row.Y, row.Width, row.Height) : default);
            // Self test runs the payload's shipped l1-selftest script in the client.
            Assert.Equal(new ActionResult(true, "script-scheduled\nl1-selftest"), Get<SessionActions>().RunSelfTest(ann));

            Assert.Equal("error: 'Zed' is in no squad and under no saved account", await Send(CliVerb.Relaunch, "Zed"));
            Get<SquadOps>().GraceSec = 2;
            Assert.Equal("ok: closed 2 of 2 client(s) of squad 'Alpha'", await Send(CliVerb.CloseSquad, "Alpha"));
            // The health watch counts the squad's exits as closes: no lost session, nothing for auto-relaunch.
            await roster.RefreshAsync();
            Assert.Equal((0, 2), (health.LostCount, health.Events.Count(e => e.Kind == SessionHealthKind.Closed)));
            Assert.Equal("ok: no marked clients running", await Send(CliVerb.List));
        }
        finally
        {
            cts.Cancel();
            foreach (var p in new StandInGameProcessControl().ListEverQuest2()) new StandInGameProcessControl().Kill(p.Pid);
        }
    }
}
