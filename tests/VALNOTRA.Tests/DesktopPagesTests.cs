using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml.Diagnostics;
using VALNOTRA.Desktop.Head;
using VALNOTRA.Desktop.Localization;
using VALNOTRA.Desktop.Models;
using VALNOTRA.Desktop.Services;
using VALNOTRA.Desktop.ViewModels;
using VALNOTRA.Desktop.Pages;
using Xunit;

namespace VALNOTRA.Tests;

/// <summary>The app's pages headless: each builds its layout, and its main control does the job.</summary>
[Collection("desktop")]
public class DesktopPagesTests(HeadlessUi fx)
{
    private static readonly List<string> Failures = new();
    private static Shell? _shell;

    /// <summary>The one open app (opened here if no desktop test has yet); binding failures are collected from then on.</summary>
    private Shell App() => fx.Ui.Invoke(() =>
    {
        if (_shell != null) return _shell;
        AppContext.SetSwitch("Microsoft.Maui.RuntimeFeature.EnableMauiDiagnostics", true);
        BindingDiagnostics.BindingFailed += (_, e) =>
        {
            lock (Failures) Failures.Add(string.Format(e.Message, e.MessageArgs ?? []));
        };
        return _shell = Application.Current?.Windows.FirstOrDefault()?.Page as Shell
            ?? (Shell)HeadlessPlatform.Open(VALNOTRA.Desktop.MauiProgram.CreateMauiApp(), () => { }).Page!;
    });

    private T Service<T>() where T : notnull => IPlatformApplication.Current!.Services.GetRequiredService<T>();

    private async Task<T> Open<T>(string route) where T : Page
    {
        var shell = App();
        await fx.Ui.Invoke(() => shell.GoToAsync(route)).WaitAsync(TimeSpan.FromSeconds(10));
        return (T)fx.Ui.Invoke(() => shell.Navigation.NavigationStack.LastOrDefault()
            ?? ((IShellContentController)shell.CurrentItem.CurrentItem.CurrentItem).GetOrCreateContent());
    }

    private static IEnumerable<Element> Tree(Element root) =>
        new[] { root }.Concat(root.LogicalChildren.OfType<Element>().SelectMany(Tree));

    /// <summary>Presses the page's button bound to <paramref name="command"/>.</summary>
    private void Press(Element page, ICommand? command, object? parameter = null) => fx.Ui.Invoke(() =>
    {
        var button = Tree(page).OfType<Button>().First(b => b.Command == command && (parameter == null || Equals(b.CommandParameter, parameter)));
        ((IButtonController)button).SendClicked();
        return 0;
    });

    /// <summary>Types into the page's field described as <paramref name="label"/> (a text key or the text itself).</summary>
    private void Type(Element page, string label, string text) => fx.Ui.Invoke(() =>
    {
        var name = LocalizationResourceManager.Current[label];
        Tree(page).OfType<InputView>().First(e => SemanticProperties.GetDescription(e) == name).Text = text;
        return 0;
    });

    private static async Task Until(Func<bool> done)
    {
        for (var i = 0; i < 200 && !done(); i++) await Task.Delay(25);
        Assert.True(done());
    }

    [Fact]
    public async Task Every_page_builds_its_layout_without_a_binding_failure()
    {
        App();
        Seed("acct-ev", "Cara", "Every");
        foreach (var route in new[] { "//Launch", "//ControlCenter", "//Squads", "//Accounts", "//Layouts", "//Linking",
                     "//InstanceController", "//Notifications", "//Logs", "//Settings", "//Onboarding", "SquadEdit" })
        {
            var page = await Open<Page>(route);
            Assert.True(fx.Ui.Invoke(() => Tree(page).Count()) > 3, route);
            if (route == "//Squads") await Until(() => fx.Ui.Invoke(() => Tree(page).OfType<Label>().Any(l => l.Text == "Every")));
        }
        await Task.Delay(200);
        lock (Failures) Assert.True(Failures.Count == 0, string.Join("\n", Failures.Distinct()));
    }

    [Fact]
    public async Task Accounts_add_a_character_through_the_page()
    {
        var page = await Open<AccountsPage>("//Accounts");
        var vm = (CharactersViewModel)fx.Ui.Invoke(() => page.BindingContext);
        Press(page, vm.AddCmd);
        await Until(() => vm.IsEditing);
        Type(page, "Chars_FieldName", "Aria");
        Type(page, "Chars_FieldAccount", "acct-l");
        Press(page, vm.SaveCmd);
        await Until(() => Service<AccountStore>().FindByAccountName("acct-l")?.Characters.Any(c => c.Name == "Aria") == true);
    }

    /// <summary>A character on its own account, in a squad of its own (rows for the lists).</summary>
    private void Seed(string account, string character, string squad)
    {
        var accounts = Service<AccountStore>();
        accounts.AddAccount(new Account { Name = account, AccountName = account });
        accounts.AddCharacter(account, new Character { Name = character, Server = "Antonia" });
        var team = new Team { Name = squad };
        team.Members.Add(new TeamMember { AccountName = account, CharacterName = character });
        Service<TeamStore>().AddTeam(team);
    }

    [Fact]
    public async Task SquadEdit_save_a_squad_through_the_page()
    {
        App();
        Seed("acct-se", "Brin", "Edit me");
        LaunchViewModel.PendingEditSquad = "Edit me";
        var page = await Open<SquadEditPage>("SquadEdit");
        var vm = (SquadEditViewModel)fx.Ui.Invoke(() => page.BindingContext);
        await Until(() => vm.IsLoaded && fx.Ui.Invoke(() => Tree(page).OfType<Label>().Any(l => l.Text == "Brin")));
        Type(page, "SquadEdit_Name", "Edited");
        Press(page, vm.SaveCmd);
        await Until(() => new TeamStore().FindTeam("Edited")?.Members.Single().CharacterName == "Brin");
        lock (Failures) Assert.True(Failures.Count == 0, string.Join("\n", Failures.Distinct()));
    }

    /// <summary>Waits for the open question or alert, checks its text, and presses one of its buttons.</summary>
    private async Task Answer(string press, params string[] says)
    {
        Page? modal = null;
        await Until(() => (modal = fx.Ui.Invoke(() => Application.Current!.Windows[0].Navigation.ModalStack.OfType<ConfirmModalPage>().LastOrDefault())) != null);
        var text = fx.Ui.Invoke(() => string.Join("\n", Tree(modal!).OfType<Label>().Select(l => l.Text)));
        foreach (var s in says) Assert.Contains(s, text);
        fx.Ui.Invoke(() => { ((IButtonController)Tree(modal!).OfType<Button>().First(b => b.Text == press)).SendClicked(); return 0; });
        await Until(() => fx.Ui.Invoke(() => !Application.Current!.Windows[0].Navigation.ModalStack.Contains(modal!)));
    }

    [Fact]
    public async Task Squads_import_the_old_clients_login_sets_through_the_page()
    {
        App();
        Seed("acct-ob", "Oda", "Old raid");
        var xml = Path.Combine(Directory.CreateTempSubdirectory("oldbot-").FullName, "MasterMode.xml");
        File.WriteAllText(xml, """
            <Settings>
              <Set Name="Old duo"><Setting Name="Entry1">Oda:ThisUplink:a</Setting><Setting Name="Entry2">Zed:OtherPC:b</Setting></Set>
              <Set Name="Old raid"><Setting Name="Entry1">Oda:ThisUplink:a</Setting><Setting Name="Entry2">Nobody:ThisUplink:b</Setting></Set>
            </Settings>
            """);
        var before = File.ReadAllText(xml);
        var page = await Open<SquadsPage>("//Squads");
        var vm = (LaunchViewModel)fx.Ui.Invoke(() => page.BindingContext);
        fx.Ui.Invoke(() => { HeadlessInput.Install(); return 0; });

        // A file with no login sets plans nothing.
        await fx.Ui.Invoke(() => HeadlessInput.RunAsync("pick " + xml + ".missing"));
        Press(page, vm.ImportOldBotCmd);
        await Answer("Close", "No squads to import");
        await Until(() => fx.Ui.Invoke(() => vm.ImportOldBotCmd.CanExecute(null)));

        await fx.Ui.Invoke(() => HeadlessInput.RunAsync("pick " + xml));
        Press(page, vm.ImportOldBotCmd);
        await Answer("Import", "Old duo: Oda", "Zed: on another computer", "Old raid: Oda, Nobody (a squad of this name exists)", "Nobody: not among your characters");
        await Answer("Replace", "Old raid");
        await Answer("Close", "1 squads added, 0 skipped, 1 replaced.");
        var teams = Service<TeamStore>();
        Assert.Equal(["acct-ob/Oda"], teams.FindTeam("Old duo")!.Members.Select(m => m.AccountName + "/" + m.CharacterName));
        Assert.Equal(["acct-ob/Oda", "/Nobody"], teams.FindTeam("Old raid")!.Members.Select(m => m.AccountName + "/" + m.CharacterName));
        Assert.Equal(before, File.ReadAllText(xml));
    }

    [Fact]
    public async Task SquadEdit_move_the_second_member_up_and_make_it_primary_through_head_input()
    {
        App();
        Seed("acct-hi", "Dara", "Head pair");
        Service<AccountStore>().AddCharacter("acct-hi", new Character { Name = "Eli", Server = "Antonia" });
        Service<TeamStore>().FindTeam("Head pair")!.Members.Add(new TeamMember { AccountName = "acct-hi", CharacterName = "Eli" });
        LaunchViewModel.PendingEditSquad = "Head pair";
        var page = await Open<SquadEditPage>("SquadEdit");
        await Until(() => fx.Ui.Invoke(() => Tree(page).OfType<Label>().Any(l => l.Text == "Eli")));
        // Each row has its own move and primary buttons; the primary row's "Make primary" is hidden.
        var t = LocalizationResourceManager.Current;
        foreach (var line in new[] { $"press {t["SquadEdit_MoveUp"]} 2", $"press {t["SquadEdit_MakePrimary"]}", $"press {t["SquadEdit_Save"]}" })
            await fx.Ui.Invoke(() => HeadlessInput.RunAsync(line));
        await Until(() => new TeamStore().FindTeam("Head pair") is { PrimaryCharacterName: "Eli" } team && team.Members[0].CharacterName == "Eli");
    }

    [Fact]
    public async Task Layouts_apply_a_preset_and_save_through_the_page()
    {
        var page = await Open<LayoutsPage>("//Layouts");
        var vm = (LayoutsViewModel)fx.Ui.Invoke(() => page.BindingContext);
        Press(page, vm.NewDraftCmd);
        await Until(() => vm.SelectedLayout != null);
        Press(page, vm.GridCmd);
        await Until(() => vm.SelectedLayout!.Slots.Count > 0);
        var name = vm.SelectedLayout!.Name;
        Press(page, vm.SaveCmd);
        await Until(() => new LayoutStore().FindLayout(name)?.Slots.Count == vm.SelectedLayout!.Slots.Count);
        // The saved layout's row, as the list makes it.
        Assert.Contains(name, fx.Ui.Invoke(() =>
        {
            var row = (View)Tree(page).OfType<CollectionView>().Single().ItemTemplate.CreateContent();
            row.BindingContext = vm.LayoutRows.Single(r => r.Name == name);
            return Tree(row).OfType<Label>().Select(l => l.Text).ToList();
        }));
        // Applying to running windows reaches the arranger (no squad uses a new layout).
        Press(page, vm.ApplyRunningCmd);
        await Until(() => vm.Status == $"No squad uses the layout '{name}'.");
    }

    [Fact]
    public async Task Settings_open_a_section_and_change_a_setting()
    {
        var page = await Open<SettingsPage>("//Settings");
        var vm = (SettingsViewModel)fx.Ui.Invoke(() => page.BindingContext);
        Press(page, vm.ShowSectionCommand, "advanced");
        await Until(() => vm.IsAdvanced);
        Press(page, vm.ShowSectionCommand, "general");
        await Until(() => vm.IsGeneral);
        var was = vm.CloseClientsOnExit;
        fx.Ui.Invoke(() => Tree(page).OfType<CheckBox>().First(c =>
            SemanticProperties.GetDescription(c) == LocalizationResourceManager.Current["Settings_CloseClientsOnExit"]).IsChecked = !was);
        await Until(() => new AppSettingsStore().Load().CloseClientsOnExit == !was);
    }

    [Fact]
    public async Task Settings_health_rows_show_their_status_sentence_and_fix()
    {
        var page = await Open<SettingsPage>("//Settings");
        var vm = (SettingsViewModel)fx.Ui.Invoke(() => page.BindingContext);
        Press(page, vm.ShowSectionCommand, "advanced");
        Press(page, vm.Health.RunNowCmd);
        // No game is set up here, so a check fails with a fix (Pick game location).
        await Until(() => fx.Ui.Invoke(() => vm.Health.Groups.SelectMany(g => g.Rows).FirstOrDefault(r => r.HasFix) is { } row
            && Tree(page).OfType<Label>().Count(l => l.Text == row.StatusText || l.Text == row.Sentence) >= 2
            && Tree(page).OfType<Button>().Any(b => b.Text == row.FixText && b.Command == vm.Health.FixCmd && b.CommandParameter == row)));
    }

    [Fact]
    public async Task Settings_import_replaces_what_the_app_holds_and_a_later_change_keeps_it()
    {
        var page = await Open<SettingsPage>("//Settings");
        var vm = (SettingsViewModel)fx.Ui.Invoke(() => page.BindingContext);
        var (accounts, game) = (Service<AccountStore>(), Service<GameInstanceService>());
        var zip = Path.Combine(Directory.CreateTempSubdirectory("settings-").FullName, "settings.zip");
        // Exported with the wait 0, an account and the game path; then changed before the import.
        var exe = fx.Ui.Invoke(() =>
        {
            vm.SelectedWaitIndex = 0;
            accounts.AddAccount(new Account { Name = "acct-imp", AccountName = "acct-imp" });
            game.SaveConfig();
            SettingsArchive.Export(vm.About.DataDirectory, zip);
            vm.SelectedWaitIndex = 1;
            accounts.RemoveAccount("acct-imp");
            var exe = game.Config.GameExePath;
            game.Config.GameExePath = "/nowhere/other.exe";
            game.SaveConfig();
            return exe;
        });
        fx.Ui.Invoke(() => { HeadlessInput.Install(); return 0; });
        await fx.Ui.Invoke(() => HeadlessInput.RunAsync("pick " + zip));
        Press(page, vm.ImportSettingsCommand);
        await Answer("Import", "Your current settings are replaced.");
        await Until(() => fx.Ui.Invoke(() => vm.SelectedWaitIndex) == 0);
        Assert.NotNull(accounts.FindAccount("acct-imp"));
        Assert.Equal(exe, fx.Ui.Invoke(() => vm.GameLocation));
        fx.Ui.Invoke(() => vm.CloseToTray = !vm.CloseToTray);
        Assert.Equal(0, new AppSettingsStore().Load().WaitBetweenCharactersSec);
    }

    [Fact]
    public async Task Settings_hotkey_switch_turns_a_bind_off_and_Replace_opens_the_bind_form()
    {
        var page = await Open<SettingsPage>("//Settings");
        var binds = Service<BindManagerViewModel>();
        Service<BindStore>().Add(new HotkeyBind { Name = "wave", Combo = "ctrl+w", Command = "say wave" });
        fx.Ui.Invoke(() => { binds.Reload(); return 0; });
        fx.Ui.Invoke(() => Tree(page).OfType<CheckBox>().First(c => SemanticProperties.GetDescription(c) == "wave").IsChecked = false);
        await Until(() => new BindStore().Find("wave")?.Enabled == false);
        Press(page, binds.ReplaceCmd, binds.PayloadDefaults[0]);
        await CloseModal<FormModalPage>(form => ((IButtonController)Tree(form).OfType<Button>().First(b => b.Text == "Cancel")).SendClicked());
    }

    [Fact]
    public async Task KeyMaps_pick_every_character_returns_and_saves_it()
    {
        var page = await Open<SettingsPage>("//Settings");
        Press(page, ((SettingsViewModel)fx.Ui.Invoke(() => page.BindingContext)).ShowSectionCommand, "keymaps");
        var keyMaps = Service<KeyMapsViewModel>();
        fx.Ui.Invoke(() =>
        {
            Service<LinkConfigStore>().AddKeyMap(new VALNOTRA.MultiBox.Config.KeyMap("Everyone's"));
            keyMaps.Reload();
            return keyMaps.SelectedKeyMap = keyMaps.KeyMaps.Single(r => r.Name == "Everyone's");
        });
        // The pick looped on the UI thread, rewriting links.json, and never returned.
        await Task.Run(() => fx.Ui.Invoke(() => HeadlessInput.RunAsync("tap Every character"))).WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal("Everyone's", new LinkConfigStore().Config.BroadcastKeyMapName);
    }

    [Fact]
    public async Task A_relaunch_outcome_reaches_the_history_and_a_client_report_request_opens_the_report_page()
    {
        App();
        Seed("acct-rl", "Relan", "Relaunch me");
        var alerts = Service<AlertSettings>();
        alerts.AutoRelaunchEnabled = true;
        try
        {
            // No game is set up here, so the relaunch fails; its outcome is still a notification.
            Service<SessionHealthMonitor>().RecoveryHook!(new SessionHealthEvent(DateTime.UtcNow, SessionHealthKind.Lost, 999999, "Relan", "Relan", "Antonia"));
            await Until(() => Service<VALNOTRA.Desktop.Notifications.NotificationHub>().History.Entries
                .Any(e => e.AlertId == "system.relaunch_failed" && e.Character == "Relan"));
        }
        finally { alerts.AutoRelaunchEnabled = false; }
        var hub = Service<VALNOTRA.Desktop.Notifications.NotificationHub>();
        hub.OnClientAlerts(0, "Relan", [new VALNOTRA.Control.ClientAlert { Id = "bradetro.overlay.report_problem" }]);
        await CloseModal<ReportProblemPage>(report => ((VALNOTRA.Desktop.Diagnostics.Bundle.ReportProblemViewModel)report.BindingContext).CloseCmd.Execute(null));
        // A "report this run" request opens the report page with the named IC run report attached.
        var run = Path.Combine(VALNOTRA.Desktop.Ic.IcRunReportRequest.Dir(), "run-1.txt");
        Directory.CreateDirectory(Path.GetDirectoryName(run)!);
        File.WriteAllText(run, "run report");
        hub.OnClientAlerts(0, "Relan", [new VALNOTRA.Control.ClientAlert { Id = "bradetro.instances.report_run", Body = "run-1.txt" }]);
        IReadOnlyList<string> attached = [];
        await CloseModal<ReportProblemPage>(report =>
        {
            var vm = (VALNOTRA.Desktop.Diagnostics.Bundle.ReportProblemViewModel)report.BindingContext;
            attached = vm.Attachments;
            vm.CloseCmd.Execute(null);
        });
        Assert.Equal([run], attached);
    }

    /// <summary>Waits for the modal page of type <typeparamref name="T"/>, closes it as its user would and waits until it is gone.</summary>
    private async Task CloseModal<T>(Action<T> close) where T : Page
    {
        T? modal = null;
        await Until(() => (modal = fx.Ui.Invoke(() => Application.Current!.Windows[0].Navigation.ModalStack.OfType<T>().FirstOrDefault())) != null);
        fx.Ui.Invoke(() => { close(modal!); return 0; });
        await Until(() => fx.Ui.Invoke(() => Application.Current!.Windows[0].Navigation.ModalStack.Count) == 0);
    }

    [Fact]
    public async Task Notifications_send_a_test_to_the_ntfy_stand_in()
    {
        var store = Directory.CreateTempSubdirectory("ntfy-").FullName;
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var dll = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/NtfyServer/bin",
            new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name, "net10.0/NtfyServer.dll"));
        using var server = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --url http://127.0.0.1:{port} --store \"{store}\"")
            { RedirectStandardOutput = true })!;
        try
        {
            Assert.Contains("ntfy stand-in on", await server.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(30)));
            var page = await Open<NotificationsPage>("//Notifications");
            var vm = (NotificationsViewModel)fx.Ui.Invoke(() => page.BindingContext);
            Press(page, vm.ShowServicesCmd);
            Type(page, vm.Services.ServerField.Label, $"http://127.0.0.1:{port}");
            Type(page, vm.Services.TopicField.Label, "l-topic-0123456789abcdef");
            await Until(() => fx.Ui.Invoke(() => Tree(page).OfType<Image>().Any(i => i.BindingContext == vm.Services.Ntfy && i.Source != null)));
            fx.Ui.Invoke(() => Tree(page).OfType<Microsoft.Maui.Controls.Switch>().First(s => s.BindingContext == vm.Services.Ntfy).IsToggled = true);
            await Until(() => vm.Services.Ntfy.CanSendTest);
            Press(page, vm.Services.Ntfy.SendTestCmd);
            var sent = Path.Combine(store, "ntfy.jsonl");
            await Until(() => File.Exists(sent) && File.ReadAllText(sent).Contains("l-topic-0123456789abcdef"));
            await Until(() => vm.Services.Ntfy.LastOk);
        }
        finally { server.Kill(); }
    }

    [Fact]
    public async Task Logs_filter_through_the_search_box()
    {
        var page = await Open<LogsPage>("//Logs");
        var vm = (LogsViewModel)fx.Ui.Invoke(() => page.BindingContext);
        await Until(() => vm.Rows.Any(r => r.Message.Contains("started: tray")));
        fx.Ui.Invoke(() => page.FindByName<Entry>("SearchBox").Text = "started: tray");
        await Until(() => vm.Rows.Count > 0 && vm.Rows.All(r => r.Message.Contains("started: tray")));
    }

    [Fact]
    public async Task Remote_popup_takes_a_link_code_box_by_box()
    {
        var launch = await Open<LaunchPage>("//Launch");
        var remote = Service<RemoteLinkViewModel>();
        Press(launch, ((LaunchViewModel)fx.Ui.Invoke(() => launch.BindingContext)).OpenRemoteLinkCmd);
        RemoteLinkPopupPage? popup = null;
        await Until(() => (popup = fx.Ui.Invoke(() => Application.Current!.Windows[0].Navigation.ModalStack.OfType<RemoteLinkPopupPage>().FirstOrDefault())) != null);
        fx.Ui.Invoke(() =>
        {
            var boxes = Tree(popup!).OfType<Entry>().Where(e => e.MaxLength == 9).ToList();
            for (var i = 0; i < 8; i++) boxes[i].Text = ((i + 2) % 10).ToString();
            return 0;
        });
        Assert.Equal("23456789", remote.Entry.Text);
        Assert.True(remote.Entry.IsComplete);
        await fx.Ui.Invoke(() => popup!.Navigation.PopModalAsync());
    }
}
