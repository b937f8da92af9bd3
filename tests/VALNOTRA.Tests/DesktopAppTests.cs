using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using VALNOTRA.Desktop.Dialogs;
using VALNOTRA.Desktop.Head;
using VALNOTRA.Desktop.Localization;
using VALNOTRA.Desktop.Pages;
using VALNOTRA.Desktop.RemoteLink;
using VALNOTRA.Desktop.ViewModels;
using VALNOTRA.Desktop.Services;
using Xunit;

namespace VALNOTRA.Tests;

/// <summary>One headless UI thread for the desktop tests (MAUI's dispatcher is process-wide).</summary>
public sealed class HeadlessUi
{
    // The app's data folder under a temp "local app data" (YS_DESKTOP_DATA_DIR would make it a
    // sample-data run, which keeps the relay off for every test in the process); set before any
    // test runs, as the stores take their default paths once.
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void TempDataHome()
    {
        var dir = Directory.CreateTempSubdirectory("ys-desktop-").FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir);
        Environment.SetEnvironmentVariable("YS_USER_DIR", dir);
        // Many tests block pool threads in waits at once; the pool's slow growth would let a pipe read's
        // completion wait past its timeout in a full run.
        ThreadPool.SetMinThreads(64, 64);
    }

    public HeadlessUi() => Ui = HeadlessDispatcher.StartOnOwnThread();

    public HeadlessDispatcher Ui { get; }
}

[CollectionDefinition("desktop")]
public sealed class DesktopCollection : ICollectionFixture<HeadlessUi> { }

[Collection("desktop")]
public class DesktopAppTests(HeadlessUi fx)
{
    private sealed class HostApp : Application
    {
        protected override Window CreateWindow(IActivationState? state) => new(new ContentPage());
    }

    private static T Poll<T>(HeadlessDispatcher ui, Func<T?> probe) where T : class
    {
        for (var i = 0; i < 200; i++)
        {
            if (ui.Invoke(probe) is { } found) return found;
            Thread.Sleep(25);
        }
        throw new TimeoutException(typeof(T).Name);
    }

    private static IEnumerable<Button> Buttons(Element root) =>
        root is Button b ? new[] { b } : root.LogicalChildren.OfType<Element>().SelectMany(Buttons);

    [Fact]
    public async Task App_opens_headless_and_every_tab_and_the_squad_editor_show_their_page_and_view_model()
    {
        var ui = fx.Ui;
        // One app per test process: the desktop tests share the one that is open.
        var shell = ui.Invoke(() => Application.Current?.Windows.FirstOrDefault()?.Page as Shell
            ?? (Shell)HeadlessPlatform.Open(VALNOTRA.Desktop.MauiProgram.CreateMauiApp(), () => { }).Page!);
        var routes = new (string Route, Type Page, Type? Vm)[]
        {
            ("//Launch", typeof(LaunchPage), typeof(LaunchViewModel)), ("//ControlCenter", typeof(SessionsPage), typeof(SessionsViewModel)),
            ("//Squads", typeof(SquadsPage), typeof(LaunchViewModel)), ("//Accounts", typeof(AccountsPage), typeof(CharactersViewModel)),
            ("//Layouts", typeof(LayoutsPage), typeof(LayoutsViewModel)), ("//Linking", typeof(LinkingPage), typeof(LinkingViewModel)),
            ("//InstanceController", typeof(InstanceControllerPage), null), ("//Notifications", typeof(NotificationsPage), typeof(NotificationsViewModel)),
            ("//Logs", typeof(LogsPage), typeof(LogsViewModel)), ("//Settings", typeof(SettingsPage), typeof(SettingsViewModel)),
            ("//Onboarding", typeof(OnboardingPage), typeof(OnboardingViewModel)), ("SquadEdit", typeof(SquadEditPage), typeof(SquadEditViewModel)),
        };
        foreach (var (route, page, vm) in routes)
        {
            await ui.Invoke(() => shell.GoToAsync(route)).WaitAsync(TimeSpan.FromSeconds(10));
            var shown = ui.Invoke(() => shell.CurrentPage);
            Assert.IsType(page, shown);
            if (vm != null) Assert.IsType(vm, ui.Invoke(() => shown.BindingContext));
        }
    }

    private static Shell OpenApp(HeadlessDispatcher ui) => ui.Invoke(() => Application.Current?.Windows.FirstOrDefault()?.Page as Shell
        ?? (Shell)HeadlessPlatform.Open(VALNOTRA.Desktop.MauiProgram.CreateMauiApp(), () => { }).Page!);

    [Fact]
    public async Task Pick_game_location_fix_opens_the_settings_section_with_the_game_location()
    {
        var ui = fx.Ui;
        var shell = OpenApp(ui);
        var services = HeadlessPlatform.Current!.Services;
        await ui.Invoke(() => shell.GoToAsync("//Settings")).WaitAsync(TimeSpan.FromSeconds(10));
        var vm = ui.Invoke(() => (SettingsViewModel)shell.CurrentPage.BindingContext);
        ui.Invoke(() => { vm.ShowSectionCommand.Execute(SettingsViewModel.SecAdvanced); return 0; });
        await ui.Invoke(() => services.GetRequiredService<HealthFixes>().PickGame!()).WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(SettingsViewModel.SecGeneral, ui.Invoke(() => vm.Section));
        await ui.Invoke(() => shell.GoToAsync("//Launch")).WaitAsync(TimeSpan.FromSeconds(10));
        await ui.Invoke(() => services.GetRequiredService<HealthFixes>().PickGame!()).WaitAsync(TimeSpan.FromSeconds(10));
        Assert.IsType<SettingsPage>(ui.Invoke(() => shell.CurrentPage));
    }

    [Fact]
    public async Task Squad_editor_keeps_unsaved_edits_when_a_dialog_over_it_closes()
    {
        var ui = fx.Ui;
        var shell = OpenApp(ui);
        var name = "Edit " + Guid.NewGuid().ToString("N")[..6];
        Assert.True(HeadlessPlatform.Current!.Services.GetRequiredService<TeamStore>().AddTeam(new VALNOTRA.Desktop.Models.Team { Name = name }));
        LaunchViewModel.PendingEditSquad = name;
        await ui.Invoke(() => shell.GoToAsync("SquadEdit")).WaitAsync(TimeSpan.FromSeconds(10));
        var vm = ui.Invoke(() => (SquadEditViewModel)shell.CurrentPage.BindingContext);
        Assert.Equal(name, ui.Invoke(() => vm.SquadName));
        ui.Invoke(() => vm.SquadName = "Renamed");
        await ui.Invoke(() => shell.Navigation.PushModalAsync(new ContentPage())).WaitAsync(TimeSpan.FromSeconds(10));
        await ui.Invoke(() => shell.Navigation.PopModalAsync()).WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal("Renamed", ui.Invoke(() => vm.SquadName));
        await ui.Invoke(() => shell.GoToAsync("..")).WaitAsync(TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task Confirm_dialog_through_MauiDialogService_answers_with_the_pressed_button()
    {
        var ui = fx.Ui;
        var host = ui.Invoke(() =>
        {
            if (Application.Current?.Windows.FirstOrDefault()?.Page is { } open) return open;
            var app = new HostApp();
            Application.Current = app;
            return ((IApplication)app).CreateWindow(null) is Window w ? w.Page! : throw new InvalidOperationException();
        });
        var dialogs = new MauiDialogService();

        foreach (var (press, expected) in new[] { ("Delete", true), ("Cancel", false) })
        {
            var answer = dialogs.ConfirmAsync("Delete squad?", "It is gone for good.", "Delete", "Cancel", ConfirmKind.FarReaching);
            var modal = Poll(ui, () => host.Navigation.ModalStack.OfType<ConfirmModalPage>().FirstOrDefault());
            ui.Invoke(() =>
            {
                var button = Buttons(modal).First(b => b.Text == press);
                ((IButtonController)button).SendClicked();
                return 0;
            });
            Assert.Equal(expected, await answer.WaitAsync(TimeSpan.FromSeconds(10)));
            Poll(ui, () => host.Navigation.ModalStack.Count == 0 ? "closed" : null);
        }
    }

    [Fact]
    public void Language_switch_refreshes_a_bound_label()
    {
        var text = fx.Ui.Invoke(() =>
        {
            var label = new Label();
            label.SetBinding(Label.TextProperty, new TranslateExtension { Key = "AppShell_Settings" }.ProvideValue(null!));
            var seen = new List<string> { label.Text };
            LocalizationResourceManager.Current.SetLocale("zh-Hans");
            seen.Add(label.Text);
            LocalizationResourceManager.Current.SetLocale("en");
            seen.Add(label.Text);
            return seen;
        });
        Assert.Equal(new[] { "Settings", "设置", "Settings" }, text);
    }

    [Fact]
    public async Task App_start_keeps_this_computer_reachable_for_a_trusted_controller()
    {
        OpenApp(fx.Ui);
        var services = HeadlessPlatform.Current!.Services;
        var relay = VALNOTRA.Stubs.RelayServer.Relay.Build([]);
        await relay.StartAsync();
        var trust = services.GetRequiredService<RemoteTrustStore>();
        services.GetRequiredService<RemoteLinkSettings>().RelayUrl = VALNOTRA.Stubs.RelayServer.Relay.WsUrl(relay);
        var fp = trust.Upsert("Hall PC", LinkIdentity.Create().PublicKey, TrustedComputer.ControlledBy)!;
        try
        {
            var service = services.GetRequiredService<RemoteLinkService>();
            for (var i = 0; i < 300 && !service.IsReachable; i++) await Task.Delay(50);
            Assert.True(service.IsReachable);
        }
        finally { trust.Remove(fp, TrustedComputer.ControlledBy); await relay.StopAsync(); }
    }

    [Fact]
    public void Every_text_key_the_pages_look_up_has_a_text()
    {
        var src = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../VALNOTRA.Desktop/src"));
        var keys = Directory.EnumerateFiles(src, "*.*", SearchOption.AllDirectories).Where(f => f.EndsWith(".cs") || f.EndsWith(".xaml"))
            .SelectMany(f => System.Text.RegularExpressions.Regex.Matches(File.ReadAllText(f), @"\b(?:loc|L)\[""(\w+)""\]|Translate\(""(\w+)""\)|Translate (?:Key=)?(\w+)\}"))
            .Select(m => m.Groups.Values.Skip(1).First(g => g.Success).Value).Distinct().ToList();
        Assert.Contains("IcDesktop_NoAddin", keys);
        Assert.Empty(keys.Where(k => LocalizationResourceManager.Current[k] == k));
    }
}
