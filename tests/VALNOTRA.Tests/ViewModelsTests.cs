using VALNOTRA.Bradetro.Relay;
using VALNOTRA.Control;
using VALNOTRA.Desktop.Diagnostics.Logs;
using VALNOTRA.Detection;
using VALNOTRA.MultiBox.Windows;
using VALNOTRA.Desktop.Dialogs;
using VALNOTRA.Desktop.Models;
using VALNOTRA.Desktop.Notifications;
using VALNOTRA.Desktop.Services;
using VALNOTRA.Desktop.ViewModels;
using Xunit;

namespace VALNOTRA.Tests;

/// <summary>Scripted answers for the dialogs a view model asks for.</summary>
internal sealed class ScriptedDialogs : IDialogService
{
    public readonly Queue<Dictionary<string, string>?> Forms = new();
    public bool Confirm = true;
    public readonly List<string> Alerts = [];

    public Task AlertAsync(string title, string message, AlertLevel level = AlertLevel.Info)
    { Alerts.Add(message); return Task.CompletedTask; }
    public Task<bool> ConfirmAsync(string title, string message, string accept = "OK", string cancel = "Cancel")
        => Task.FromResult(Confirm);
    public Task<FormResult?> ShowFormAsync(FormRequest request)
    {
        var values = Forms.Dequeue();
        if (values is null) return Task.FromResult<FormResult?>(null);
        var r = new FormResult();
        foreach (var f in request.Fields) r.Values[f.Key] = f.Value;
        foreach (var (k, v) in values)
            if (v.Contains('|')) r.Lists[k] = [.. v.Split('|', StringSplitOptions.RemoveEmptyEntries)];
            else r.Values[k] = v;
        return Task.FromResult<FormResult?>(request.Validate?.Invoke(r) is null ? r : null);
    }
}

/// <summary>Stand-in for one running game client: its OS process row and a live control server on
/// that pid's pipe, answering STATUS as in world and recording what it was sent.</summary>
internal sealed class LiveClient : IGameProcessControl, IGameInjector, IWindowMover, IDisposable
{
    public readonly int Pid = 700_000 + Random.Shared.Next(200_000);
    public readonly List<string> Got = [];
    public string? LoginAccount;
    public bool Running;
    private readonly ControlServer _server;

    public LiveClient(bool running = true)
    {
        Running = running;
        _server = new ControlServer(ControlPipe.ForPid(Pid), r =>
        {
            lock (Got) Got.Add(string.Join(" ", [r.Opcode, .. r.Args]));
            return r.Opcode == ControlOpcodes.Status ? ControlResponse.Okay("Aria", "Qeynos", "2", "", "", "", "50", "3") : ControlResponse.Okay();
        })
        {
            SecretLoginHandler = (_, src) =>
            {
                var head = new byte[8];
                src.ReadExact(head, 0, 8);
                int a = ControlSecretBlock.ReadInt32(head, 0), p = ControlSecretBlock.ReadInt32(head, 4);
                var text = new byte[2 * (a + p)];
                src.ReadExact(text, 0, text.Length);
                LoginAccount = System.Text.Encoding.Unicode.GetString(text, 0, 2 * a);
                return ControlResponse.Okay();
            },
        };
        _server.Start();
    }

    public IReadOnlyList<GameProcess> ListEverQuest2() => Running ? [new GameProcess(Pid, "EverQuest II [YS:Aria/Antonia]", 42)] : [];
    public void Kill(int pid) => Running = false;
    public (bool Success, int ProcessId, string Detail) LaunchAndInject(string exePath, string dllPath) { Running = true; return (true, Pid, "started"); }
    public bool Move(nint hwnd, int x, int y, int width, int height) => true;
    public void Dispose() => _server.Dispose();
}

/// <summary>Runs alone: the launch sets process-wide variables (the character to start, the relay pipe)
/// that other launch tests read.</summary>
[CollectionDefinition(nameof(ViewModelsTests), DisableParallelization = true)]
public sealed class ViewModelsCollection { }

[Collection(nameof(ViewModelsTests))]
public sealed class ViewModelsTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("ys-vm-").FullName;
    public void Dispose() { try { Directory.Delete(_dir, true); } catch { } }
    private string P(string name) => Path.Combine(_dir, name);

    internal static async Task Until(Func<bool> ok)
    {
        for (var i = 0; i < 500 && !ok(); i++) await Task.Delay(20);
        Assert.True(ok());
    }

    [Fact]
    public async Task Layouts_BuildFromPresetAndSave()
    {
        var store = new LayoutStore(P("layouts.json"));
        var screens = new List<ScreenInfo> { new(1, 0, 0, 1920, 1080, true), new(2, 1920, 0, 1280, 1024, false) };
        var dialogs = new ScriptedDialogs();
        var vm = new LayoutsViewModel(store, new TeamStore(P("teams.json")), dialogs, screens: () => screens);

        vm.PresetSlotsText = "4";
        vm.NewDraftCmd!.Execute(null);
        Assert.Equal("New layout", vm.SelectedLayout!.Name);
        await vm.GridCmd!.ExecuteAsync(null);                 // 4 on a wide screen: 2 x 2
        Assert.Equal([0, 0.5, 0, 0.5], vm.SelectedLayout.Slots.Select(s => s.X));
        Assert.Equal(4, vm.SlotChips.Count);
        vm.EditName = "Quad";
        vm.SaveCmd!.Execute(null);
        Assert.False(vm.IsDirty);
        Assert.Equal("Quad", Assert.Single(vm.LayoutRows).Name);

        var saved = new LayoutStore(P("layouts.json")).FindLayout("Quad")!;
        Assert.Equal(4, saved.Slots.Count);
        Assert.Equal(0.5, saved.Slots[3].Y);

        // Two screens spans both monitors: two windows per screen, fractions of the whole desktop.
        await vm.TwoScreensCmd!.ExecuteAsync(null);
        Assert.Equal(0, vm.SelectedLayout.Screen);
        var px = vm.SelectedLayout.ToWindowLayout(ScreenCatalog.WorkAreaFor(screens, 0));
        Assert.Equal(1920, px.Slots[2].Bounds.X);

        // A preset whose replace is cancelled leaves the layout as it was, its screen too.
        dialogs.Confirm = false;
        await vm.GridCmd!.ExecuteAsync(null);
        Assert.Equal(0, vm.SelectedLayout.Screen);
    }

    [Fact]
    public async Task Logs_FilterByLevelAndSearch()
    {
        var log = P("desktop.log");
        var now = DateTime.Now;
        string Line(int ago, string lv, string msg) => $"{now.AddMinutes(-ago):yyyy-MM-dd HH:mm:ss.fff} {lv} [launch] {msg}";
        File.WriteAllLines(log, [Line(3, "INFO", "started"), Line(2, "WARN", "slow login"), Line(1, "ERROR", "inject failed"), Line(1, "ERROR", "pipe closed")]);
        var vm = new LogsViewModel(new LogStore(P("userlogs"), log), new LogPidNames(_ => null, k => k), InlineUiDispatcher.Instance, now: () => now);

        vm.SelectedLevelIndex = 1;                            // everything
        await vm.Activate(poll: false);
        await Until(() => vm.Rows.Count == 4);
        vm.SelectedLevelIndex = 2;                            // errors only
        await Until(() => vm.Rows.Count == 2);
        vm.Search = "inject";
        await Until(() => vm.Rows.Count == 1);
        Assert.Equal("inject failed", vm.Rows[0].Message);
        vm.Deactivate();
    }

    [Fact]
    public async Task Onboarding_FindGame_AddCharacter_Finish()
    {
        var exe = P("EverQuest2.exe");
        File.WriteAllText(exe, "");
        var config = new GlobalConfig { GameExePath = "" };
        var saved = 0;
        var accounts = new AccountStore(P("accounts.json"));
        var teams = new TeamStore(P("teams.json"));
        var dialogs = new ScriptedDialogs();
        var chars = new CharactersViewModel(accounts, dialogs, teams);
        var checks = new SetupChecks(config, accounts, teams, new PayloadFlagsService(), new PayloadStagingService(),
            DotNetRuntimeProbe.System);
        var state = new OnboardingStateStore(P("onboarding.json"));
        var went = new List<string>();
        var vm = new OnboardingViewModel(checks, state, config, () => saved++, dialogs,
            r => { went.Add(r); return Task.CompletedTask; }, chars);

        Assert.False(vm.Steps[0].IsDone);
        dialogs.Forms.Enqueue(new() { ["exe"] = exe });
        await vm.EditLaunchCmd.ExecuteAsync(null);
        Assert.Equal((exe, 1), (config.GameExePath, saved));
        Assert.True(vm.Steps[0].IsDone);

        await vm.NextCmd.ExecuteAsync(null);
        Assert.True(vm.ShowCharacter && chars.IsEditing);
        await vm.NextCmd.ExecuteAsync(null);                  // empty form: stays, says why
        Assert.Equal(1, vm.CurrentIndex);
        (chars.EditName, chars.EditAccountName, chars.EditPassword) = ("Aria", "acct1", "pw");
        await vm.NextCmd.ExecuteAsync(null);
        Assert.True(vm.ShowSquad);
        Assert.NotNull(new AccountStore(P("accounts.json")).FindByAccountName("acct1"));
        vm.Go(1);                                             // a character saved: an untouched form is skipped
        await chars.CancelCmd.ExecuteAsync(null);
        await vm.NextCmd.ExecuteAsync(null);
        Assert.True(vm.ShowSquad);
        vm.Go(1);                                             // a second character typed with one saved is saved too
        (chars.EditName, chars.EditAccountName) = ("Bea", "acct2");
        await vm.NextCmd.ExecuteAsync(null);
        Assert.True(vm.ShowSquad && new AccountStore(P("accounts.json")).FindByAccountName("acct2") is not null);

        await vm.NextCmd.ExecuteAsync(null);                  // finish (confirmed past what is still blocked here)
        Assert.Equal(OnboardingOutcome.Completed, state.Load()!.Outcome);
        Assert.Single(went);
        Assert.Equal(0, vm.CurrentIndex);
    }

    [Fact]
    public async Task Binds_AddAndPushToALiveClient()
    {
        using var game = new LiveClient();
        var roster = new SessionRoster(game, ControlClientAdapter.ForPid);
        await roster.RefreshAsync();
        var dialogs = new ScriptedDialogs();
        var vm = new BindManagerViewModel(new BindStore(P("binds.json")), roster, new ControlBindTransport(ControlClientAdapter.ForPid), dialogs);

        dialogs.Forms.Enqueue(new() { ["name"] = "assist", ["combo"] = "ctrl+f1", ["command"] = "assist me" });
        await vm.AddCmd.ExecuteAsync(null);
        Assert.Contains("SETBIND assist ctrl+f1 assist me", game.Got);
        Assert.Equal("assist", new BindStore(P("binds.json")).Binds.Single().Name);
    }

    [Fact]
    public async Task Linking_RelinkReadsLinkedAgainOnceTheClientReportsToTheNewHost()
    {
        using var game = new LiveClient();
        var roster = new SessionRoster(game, ControlClientAdapter.ForPid);
        var pipe = "ysl" + Guid.NewGuid().ToString("N")[..8];
        using var relay = new SquadRelayManager(setEnv: _ => { }) { SampleDataRun = () => false };
        Assert.True(relay.Apply(true, pipe).Hosting);
        var vm = new LinkingViewModel(new LinkConfigStore(P("link.json")), relay, roster, new AccountStore(P("accounts.json")), new ScriptedDialogs());
        var bus = new RelayBus();
        using var client = RelayService.CreateClient(bus, pipe);
        var reporter = new FleetClientReporter(bus, new FleetPrimary(bus), () => "Aria", () => "Aria", () => "", null, () => new FleetVitals());
        ((NamedPipeRelayClient)client.Transport).Connected += reporter.NoteConnected;   // as the payload wires it
        reporter.Start();
        client.Start();

        async Task Reported()
        {
            await Until(() => { reporter.Pump(); return relay.ConnectedClients.Count == 1; });
            await roster.RefreshAsync();
        }
        await Reported();
        Assert.Equal("1 of 1 linked.", vm.LinkSummary);
        await vm.RelinkAllCmd.ExecuteAsync(null);
        Assert.Equal("0 of 1 linked.", vm.LinkSummary);
        await Reported();                                      // the roster's next poll, not a relay change
        Assert.Equal("1 of 1 linked.", vm.LinkSummary);
        Assert.EndsWith("- 1 client", vm.RelayBadge);          // the badge too, as the rows
    }

    [Fact]
    public async Task KeyMaps_AddActionAndSendIt()
    {
        using var game = new LiveClient();
        var roster = new SessionRoster(game, ControlClientAdapter.ForPid);
        await roster.RefreshAsync();
        var store = new LinkConfigStore(P("link.json"));
        var dialogs = new ScriptedDialogs();
        var vm = new KeyMapsViewModel(store, new SessionCommandRouter(ControlClientAdapter.ForPid, store), roster, dialogs);

        dialogs.Forms.Enqueue(new() { ["name"] = "Raid" });
        await vm.AddKeyMapCmd.ExecuteAsync(null);
        dialogs.Forms.Enqueue(new() { ["name"] = "Heal", ["key"] = "f3", ["mods"] = "Shift|" });
        await vm.AddActionCmd.ExecuteAsync(null);
        Assert.Equal("Heal", vm.SelectedAction!.Name);
        await vm.FireActionCmd.ExecuteAsync(null);
        Assert.False(vm.LastBroadcastFailed);
        Assert.Contains("PRESS shift+f3 tap", game.Got);
        Assert.Single(new LinkConfigStore(P("link.json")).FindKeyMap("Raid")!.Actions);
    }

    [Fact]
    public async Task Characters_AddAndLaunch()
    {
        using var game = new LiveClient(running: false);
        foreach (var f in new[] { "EverQuest2.exe", "VALNOTRA.Native.dll", "VALNOTRA.Payload.dll" }) File.WriteAllText(P(f), "");
        var accounts = new AccountStore(P("accounts.json"));
        var teams = new TeamStore(P("teams.json"));
        var config = new GlobalConfig { GameExePath = P("EverQuest2.exe"), NativeDllPath = P("VALNOTRA.Native.dll") };
        var coordinator = new TeamLaunchCoordinator(game, ControlClientAdapter.ForPid, game, new SquadRelayManager(), new PayloadFlagsService(), sleep: _ => { });
        var flow = new LaunchFlow(coordinator, accounts, config, game, game, teams) { InterLaunchDelayMs = 0, WindowWaitMs = 0 };
        var dialogs = new ScriptedDialogs();
        TeamLaunchReport? report = null;
        var vm = new CharactersViewModel(accounts, dialogs, teams, async t => report = await flow.LaunchCharacterAsync(t));

        vm.AddCmd.Execute(null);
        (vm.EditName, vm.EditAccountName, vm.EditPassword) = ("Aria", "acct1", "pw");
        await vm.SaveCmd.ExecuteAsync(null);
        var row = vm.Rows.Single(r => r.Character?.Name == "Aria");
        await vm.LaunchCmd.ExecuteAsync(row);
        Assert.True(dialogs.Alerts.Count == 0, report?.SummaryText(null) + " " + string.Join("|", flow.Rows.Select(r => r.Message)));
        Assert.Equal("acct1", game.LoginAccount);
        Assert.NotNull(new AccountStore(P("accounts.json")).FindByAccountName("acct1")!.Characters.Single().LastLaunchedUtc);
    }

    [Fact]
    public async Task SquadEdit_AddMemberMakePrimaryAndSave()
    {
        using var game = new LiveClient(running: false);
        var accounts = new AccountStore(P("accounts.json"));
        accounts.AddAccount(new Account { Name = "acct1", AccountName = "acct1" });
        foreach (var c in new[] { "Aria", "Brin" }) accounts.AddCharacter("acct1", new Character { Name = c, Server = "Antonia" });
        var teams = new TeamStore(P("teams.json"));
        var team = new Team { Name = "Raid" };
        team.Members.Add(new TeamMember { AccountName = "acct1", CharacterName = "Aria" });
        teams.AddTeam(team);
        var dialogs = new ScriptedDialogs();
        var flow = new LaunchFlow(new TeamLaunchCoordinator(game, ControlClientAdapter.ForPid, game, new SquadRelayManager(), new PayloadFlagsService()),
            accounts, new GlobalConfig(), game, game, teams);
        var choices = new TeamsViewModel(teams, accounts, dialogs, flow, new LayoutStore(P("layouts.json")));
        var went = new List<string>();
        var vm = new SquadEditViewModel(teams, accounts, dialogs, choices, new PrimaryAnnouncementService(new SquadRelayManager()),
            navigate: r => { went.Add(r); return Task.CompletedTask; });

        vm.Load("Raid");
        dialogs.Forms.Enqueue([]);                                // the first free character: Brin
        await vm.AddCharacterCmd.ExecuteAsync(null);
        vm.MakePrimaryCmd.Execute(vm.Members[1]);
        (vm.SquadName, vm.FormGroup) = ("Raid Night", true);
        Assert.True(vm.IsDirty);
        await vm.SaveCmd.ExecuteAsync(null);

        var saved = new TeamStore(P("teams.json")).FindTeam("Raid Night")!;
        Assert.Equal(["Brin", "Aria"], saved.Members.Select(m => m.CharacterName));   // the primary is saved first
        Assert.Equal(("Brin", true), (saved.PrimaryCharacterName, saved.FormGroup));
        Assert.Equal([".."], went);
    }

    [Fact]
    public async Task History_SearchAndSendAgain()
    {
        var now = DateTime.UtcNow;
        var http = new CountingHandler();
        var hub = new NotificationHub(new NotificationSettingsStore(P("s.json")), new NotificationHistoryStore(P("h.json"), () => now),
            new AlertBroadcaster([new PushoverSender(new HttpClient(http))], () => now), () => now);
        hub.Settings.Pushover.Enabled = true;
        (hub.Settings.Pushover.UserKey, hub.Settings.Pushover.AppToken) = ("user-key-1", "app-token-1");
        await hub.RaiseAsync("bradetro.harvest.died", "Ayla", "fell in lava");
        await hub.RaiseAsync("bradetro.harvest.died", "Brin", "ran out of nodes");
        var vm = new HistoryTabViewModel(hub, searchDebounce: TimeSpan.Zero);
        Assert.Equal(2, vm.Rows.Count);

        vm.Search = "lava";
        var row = Assert.Single(vm.Rows);
        Assert.Equal("Ayla", row.Character);
        await row.SendAgainCmd.ExecuteAsync(null);
        Assert.Equal(3, http.Count);
        Assert.Equal(2, vm.Rows.Count);                           // the resend is found by the same search
    }
}

internal sealed class CountingHandler : HttpMessageHandler
{
    public int Count;
    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage r, CancellationToken ct)
    {
        Interlocked.Increment(ref Count);
        return Task.FromResult(new HttpResponseMessage(System.Net.HttpStatusCode.OK) { Content = new StringContent("{\"status\":1}") });
    }
}
