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

    private sealed class NoMover : IWindowMover { public bool Move(nint h, int x, int y, int w, int hh) => true; }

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

        Assert.Equal("ok: 41\tAnn @ Test\tIn world", await CliPipe.TrySendAsync(new CliCommand(CliVerb.List), pipe, 5000, 30000));
        Assert.Equal("error: no squad named 'Nope'", await CliPipe.TrySendAsync(new CliCommand(CliVerb.LaunchSquad, "Nope"), pipe, 5000, 30000));
        cts.Cancel();
    }
}
