using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using VALNOTRA.Desktop.Diagnostics.Logs;
using VALNOTRA.Bradetro.Diagnostics;
using VALNOTRA.Desktop.Diagnostics;
using VALNOTRA.Desktop.Diagnostics.Bundle;
using VALNOTRA.Desktop.Diagnostics.Install;
using VALNOTRA.Desktop.Diagnostics.Report;
using VALNOTRA.Desktop.Dialogs;
using VALNOTRA.Desktop.Notifications;
using VALNOTRA.Desktop.RemoteLink;
using VALNOTRA.Desktop.Health;
using VALNOTRA.Desktop.Ic;
using VALNOTRA.Desktop.Localization;
using VALNOTRA.Desktop.Pages;
using VALNOTRA.Desktop.Services;
using VALNOTRA.Desktop.ViewModels;

namespace VALNOTRA.Desktop;

public static partial class MauiProgram
{
    static partial void AddPages(IServiceCollection s)
    {
        // View models take the shell's navigation as a delegate.
        s.AddSingleton<Func<string, Task>>(_ => ShellNav.GoAsync);
        // The app's file picker as a delegate too: the picked path, or null when cancelled.
        s.AddSingleton<Func<Task<string?>>>(_ => async () => (await Microsoft.Maui.Storage.FilePicker.Default.PickAsync())?.FullPath);

        // The tray and the session alerts it shows; launch toasts go to the tray once it exists.
        s.AddSingleton(sp => new TrayService(sp.GetRequiredService<AlertSettings>(), sp.GetRequiredService<AlertSettingsStore>(),
            sp.GetRequiredService<ControlCenterViewModel>(),
            tray => new SessionAlertService(sp.GetRequiredService<SessionHealthMonitor>(), sp.GetRequiredService<AlertSettings>(),
                DesktopPlatform.Toasts(tray), sp.GetRequiredService<AccountStore>(),
                sp.GetRequiredService<AppSessionRelauncher>().RelaunchAsync,
                name => sp.GetRequiredService<SessionRoster>().Entries.Any(e => string.Equals(e.Character, name, StringComparison.OrdinalIgnoreCase)),
                text: sp.GetRequiredService<Func<string, string>>())
            { RelaunchNotify = sp.GetRequiredService<NotificationHub>().OnRelaunch }));
        s.AddSingleton<IToastNotifier>(sp => new TrayToasts(() => DesktopPlatform.Toasts(sp.GetRequiredService<TrayService>())));

        // View models the container builds from the services above (text, navigate, ui included).
        s.AddSingleton<ControlCenterViewModel>();
        s.AddSingleton<SquadViewModel>();
        s.AddSingleton<DashboardViewModel>();
        s.AddSingleton<LaunchViewModel>();
        s.AddSingleton<INavLinkState>(sp => sp.GetRequiredService<LaunchViewModel>());
        s.AddSingleton<TeamsViewModel>();
        s.AddSingleton<SquadEditViewModel>();
        s.AddSingleton<LinkingViewModel>();
        s.AddSingleton<BindManagerViewModel>();
        s.AddSingleton<KeyMapsViewModel>();
        s.AddSingleton<SettingsViewModel>();
        s.AddSingleton<UpdateService>();
        s.AddSingleton(_ => new HealthFixes
        {
            PickGame = () => ShellNav.GoAsync("Advanced"),
            OpenCharacters = () => ShellNav.GoAsync("Accounts"),
        });
        s.AddSingleton<HealthViewModel>();
        s.AddSingleton(sp => new LayoutsViewModel(sp.GetRequiredService<LayoutStore>(), sp.GetRequiredService<TeamStore>(),
            sp.GetRequiredService<IDialogService>(), sp.GetRequiredService<IUiDispatcher>(), sp.GetRequiredService<Func<string, string>>(),
            ScreenCatalog.Screens, arranger: sp.GetRequiredService<LayoutArranger>()));
        s.AddSingleton(sp => new SessionsViewModel(sp.GetRequiredService<ControlCenterViewModel>(), sp.GetRequiredService<TeamStore>(),
            sp.GetRequiredService<IDialogService>(), sp.GetRequiredService<IPrimaryAnnouncer>(), sp.GetRequiredService<IUiDispatcher>(),
            sp.GetRequiredService<Func<string, string>>(), sp.GetRequiredService<Func<string, Task>>(), () => DesktopLog.Default.Tail(200),
            launch: sp.GetRequiredService<LaunchFlow>(), squad: sp.GetRequiredService<SquadViewModel>(),
            dash: sp.GetRequiredService<DashboardViewModel>(), ops: sp.GetRequiredService<SquadOps>(), arranger: sp.GetRequiredService<LayoutArranger>()));
        s.AddSingleton(sp =>
        {
            var flow = sp.GetRequiredService<LaunchFlow>();
            return new CharactersViewModel(sp.GetRequiredService<AccountStore>(), sp.GetRequiredService<IDialogService>(),
                sp.GetRequiredService<TeamStore>(), flow.LaunchCharacterAsync, sp.GetRequiredService<Func<string, string>>(),
                isBusy: () => flow.IsBusy);
        });
        s.AddSingleton(sp => new OnboardingViewModel(sp.GetRequiredService<SetupChecks>(), sp.GetRequiredService<OnboardingStateStore>(),
            sp.GetRequiredService<GameInstanceService>().Config, sp.GetRequiredService<GameInstanceService>().SaveConfig,
            sp.GetRequiredService<IDialogService>(), sp.GetRequiredService<Func<string, Task>>(), sp.GetRequiredService<CharactersViewModel>(),
            sp.GetRequiredService<Func<string, string>>(), () => ShellNav.GoAsync("Advanced")));
        s.AddSingleton(sp => new LogPidNames(pid => sp.GetRequiredService<SessionRoster>().Find(pid)?.SessionName,
            sp.GetRequiredService<Func<string, string>>()));
        s.AddSingleton(_ => new LogStore(LogPaths.UserLogDir() ?? "", DesktopPaths.DesktopLog));
        s.AddSingleton(sp => new LogsViewModel(sp.GetRequiredService<LogStore>(), sp.GetRequiredService<LogPidNames>(),
            sp.GetRequiredService<IUiDispatcher>(), sp.GetRequiredService<Func<string, string>>(),
            openFolder: ReportProblemLauncher.OpenFolder,
            openReport: minutes => sp.GetRequiredService<ReportProblemLauncher>().ShowAsync(minutes)));
        s.AddSingleton(sp =>
        {
            var text = sp.GetRequiredService<Func<string, string>>();
            var sources = new List<INavNoticeSource>
            {
                NavNoticeSource.ForRemote(sp.GetRequiredService<RemoteLinkViewModel>(), text),
                NavNoticeSource.ForHealth(sp.GetRequiredService<HealthViewModel>(), text),
                NavNoticeSource.ForUpdate(sp.GetRequiredService<UpdateService>(),
                    new Command(async () => await UpdateApplyFlow.RunAsync(sp.GetRequiredService<UpdateService>(), sp.GetRequiredService<IDialogService>())), text),
            };
            var launch = sp.GetRequiredService<LaunchViewModel>();
            return new NavViewModel(sources, launch, launch.OpenRemoteLinkCmd, sp.GetRequiredService<IUiDispatcher>(), text);
        });
        // Notifications: the hub over the Pushover, ntfy and Discord senders, its tabs and the bell.
        s.AddSingleton(_ => new HttpClient());
        s.AddSingleton(sp => DiagnosticsWiring.CreateNotificationHub(sp.GetRequiredService<HttpClient>(),
            sp.GetRequiredService<SessionRoster>(), sp.GetRequiredService<SessionHealthMonitor>(),
            m => DesktopLog.Default.Info("notify", m), sp.GetRequiredService<Func<string, string>>()));
        s.AddSingleton(sp =>
        {
            var hub = sp.GetRequiredService<NotificationHub>();
            return new ServicesTabViewModel(hub.Settings, hub.SaveSettings, hub.SendTestAsync, hub.Broadcaster.LastResult!, hub.Scrub,
                sp.GetRequiredService<Func<string, string>>(), CopyText, NotifyQr.Png);
        });
        s.AddSingleton(sp => new HistoryTabViewModel(sp.GetRequiredService<NotificationHub>(), sp.GetRequiredService<Func<string, string>>(),
            sp.GetRequiredService<IUiDispatcher>().Post));
        s.AddSingleton(sp => new ManageAlertsTabViewModel(sp.GetRequiredService<NotificationHub>().Settings,
            sp.GetRequiredService<NotificationHub>().SaveSettings, sp.GetRequiredService<Func<string, string>>()));
        s.AddSingleton<NotificationsViewModel>();
        s.AddSingleton(sp => new NotificationBellViewModel(sp.GetRequiredService<NotificationHub>().History,
            sp.GetRequiredService<Func<string, string>>(), sp.GetRequiredService<IUiDispatcher>().Post,
            () => _ = ShellNav.GoAsync("//Notifications")));

        // Reports: the sent ledger, the report server sender, this install's identity and the launcher.
        s.AddSingleton(_ => new SentLedger());
        s.AddSingleton<SentReportsViewModel>();
        s.AddSingleton(sp => DiagnosticsWiring.CreateInstallIdentity(new AppFacts(Version, "stable",
            LocalizationResourceManager.Current.CurrentLocale, OperatingSystem.IsWindows() ? "installed" : "standin")));
        s.AddSingleton(sp =>
        {
            var settings = sp.GetRequiredService<AppSettings>();
            var identity = sp.GetRequiredService<InstallIdentity>();
            return new HttpReportSender(sp.GetRequiredService<HttpClient>(), () => ReportEndpoint.Resolve(settings.ReportUrl),
                () => new ReportContext(Version, "", "", LocalizationResourceManager.Current.CurrentLocale, identity.InstallId, identity.Mg, identity.Hw),
                () => new ScrubOptions { KnownSecrets = NotificationHub.CurrentSecrets() }, sp.GetRequiredService<SentLedger>());
        });
        s.AddSingleton<IReportSender>(sp => sp.GetRequiredService<HttpReportSender>());
        s.AddSingleton(sp => new ReportProblemLauncher(sp.GetRequiredService<GameInstanceService>(), sp.GetRequiredService<AccountStore>(),
            sp.GetRequiredService<SessionRoster>(), sp.GetRequiredService<IReportSender>(), sp.GetRequiredService<WindowCaptureService>(),
            sp.GetRequiredService<InstallIdentity>()));
        s.AddSingleton(sp => new AutoReportService(() => sp.GetRequiredService<AppSettings>().SendDiagnostics, YsCrashStore.DefaultDir,
            sp.GetRequiredService<ReportProblemLauncher>().BuildEnvironment, sp.GetRequiredService<HttpReportSender>(),
            sp.GetRequiredService<SentLedger>(), note: m => DesktopLog.Default.Info("report", m)));
        s.AddSingleton(sp => new InstallCheckInClient(sp.GetRequiredService<HttpClient>(), () => sp.GetRequiredService<AppSettings>().SendDiagnostics,
            () => ReportEndpoint.Resolve(sp.GetRequiredService<AppSettings>().ReportUrl), sp.GetRequiredService<InstallIdentity>,
            m => DesktopLog.Default.Info("install", m)));

        // Remote link: this computer's identity, the host service and the controller, and their view model.
        s.AddSingleton(_ => new RemoteLinkIdentityStore());
        s.AddSingleton<IRemoteLinkActions>(sp => new DesktopRemoteLinkActions(sp.GetRequiredService<AccountStore>(), sp.GetRequiredService<TeamStore>(),
            team => sp.GetRequiredService<LaunchFlow>().LaunchTeamAsync(team), sp.GetRequiredService<SessionRoster>(),
            sp.GetRequiredService<IGameProcessControl>(), sp.GetRequiredService<Func<int, ISessionControl>>(),
            sp.GetRequiredService<WindowCaptureService>(), DesktopLog.Default));
        s.AddSingleton(sp => new RemoteLinkService(sp.GetRequiredService<RemoteLinkSettings>, sp.GetRequiredService<IRemoteLinkActions>(),
            DesktopLog.Default, trust: sp.GetRequiredService<RemoteTrustStore>(), identity: sp.GetRequiredService<RemoteLinkIdentityStore>().Get));
        s.AddSingleton(sp => new RemoteLinkController(sp.GetRequiredService<RemoteLinkSettings>, DesktopLog.Default,
            sp.GetRequiredService<RemoteTrustStore>(), sp.GetRequiredService<RemoteLinkIdentityStore>().Get));
        s.AddSingleton(sp => new RelayReachability(() => sp.GetRequiredService<RemoteLinkSettings>().RelayUrl));
        s.AddSingleton(sp =>
        {
            var vm = new RemoteLinkViewModel(sp.GetRequiredService<RemoteLinkService>(), sp.GetRequiredService<RemoteLinkController>(),
                sp.GetRequiredService<RemoteLinkSettingsStore>(), sp.GetRequiredService<RemoteLinkSettings>(), sp.GetRequiredService<IUiDispatcher>(),
                sp.GetRequiredService<Func<string, string>>(), sp.GetRequiredService<Func<string, Task>>(), CopyText,
                trust: sp.GetRequiredService<RemoteTrustStore>(), dialogs: sp.GetRequiredService<IDialogService>());
            // The code popup and the allow/deny question are this app's modal pages.
            vm.RaisePopup = () => MainThread.BeginInvokeOnMainThread(async () =>
            {
                if (Shell.Current?.CurrentPage is { } page) await page.Navigation.PushModalAsync(new RemoteLinkPopupPage(vm));
            });
            var prompter = new RemoteApprovalPrompter(sp.GetRequiredService<IToastNotifier>(),
                () => MainThread.InvokeOnMainThreadAsync(TrayService.IsMainWindowInFront),
                (who, deadline, ct) => MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    if (Shell.Current?.CurrentPage is not { } page) return false;
                    var ask = new RemoteLinkApprovalPage(vm, who, ct, deadline);
                    await page.Navigation.PushModalAsync(ask);
                    return await ask.Result;
                }),
                TrayService.ShowMainWindow, (title, body) => sp.GetRequiredService<IToastNotifier>().Show(title, body, AlertLevel.Info),
                sp.GetRequiredService<Func<string, string>>(), code => CountryNames.Localize(code, LocalizationResourceManager.Current.CurrentCulture),
                TimeSpan.FromMinutes(10));
            vm.ApprovalHandler = prompter.AskAsync;
            return vm;
        });

        // Pages: one instance each, as ShellPageCache reuses them; the pushed squad editor route
        // resolves from the services too.
        s.AddSingleton<LaunchPage>();
        s.AddSingleton<SessionsPage>();
        s.AddSingleton<SquadsPage>();
        s.AddSingleton<AccountsPage>();
        s.AddSingleton(sp => new LayoutsPage { BindingContext = sp.GetRequiredService<LayoutsViewModel>() });
        s.AddSingleton<LinkingPage>();
        s.AddSingleton<InstanceControllerPage>();
        s.AddSingleton<NotificationsPage>();
        s.AddSingleton<LogsPage>();
        s.AddSingleton<SettingsPage>();
        s.AddSingleton<OnboardingPage>();
        s.AddTransient<SquadEditPage>();
    }

    static partial void StartPages(MauiApp app, Action<string, Action> started)
    {
        var sp = app.Services;
        started("command-line pipe", () => CliHost.Start(sp));
        started("tray", () => sp.GetRequiredService<TrayService>().Start());
        started("remote diagnostics wiring", () => RemoteBundleWiring.Wire(app, sp.GetRequiredService<RemoteLinkViewModel>(), sp.GetRequiredService<TrayService>()));
        started("trusted presence", () => sp.GetRequiredService<RemoteLinkService>().StartPresence());
        started("update checks", () => sp.GetRequiredService<UpdateService>().StartPeriodicChecks());
        started("client exit recorder", () => DiagnosticsWiring.AttachClientExitRecorder(sp.GetRequiredService<SessionRoster>(),
            sp.GetRequiredService<SessionHealthMonitor>(), Version, m => DesktopLog.Default.Info("crash", m)));
        started("notifications", () =>
        {
            // A client's "report this run" opens the report page with the named IC run report; its
            // "report a problem" opens the report page for that client.
            var hub = sp.GetRequiredService<NotificationHub>();
            var reports = sp.GetRequiredService<ReportProblemLauncher>();
            var runReports = new IcRunReportRequest(IcRunReportRequest.Dir(), paths => reports.ShowAsync(30, attachments: paths));
            hub.RunReportRequested += (_, _, name) => runReports.Handle(name);
            hub.ReportProblemRequested += (pid, character) => _ = reports.ShowForClientAsync(pid, character);
        });
        // Hotkey binds and the pause-key bind reach clients that join later, Settings or Linking opened or not.
        started("bind pushes to joining clients", () =>
        {
            sp.GetRequiredService<BindManagerViewModel>();
            var pauseBinds = sp.GetRequiredService<BroadcastPauseBinds>();
            sp.GetRequiredService<SessionRoster>().Refreshed += () => pauseBinds.SyncAsync();
        });
        started("automatic reports", () => sp.GetRequiredService<AutoReportService>().Start(TimeSpan.FromMinutes(2), TimeSpan.FromHours(1)));
        started("install check-in", () => sp.GetRequiredService<InstallCheckInClient>().Start(TimeSpan.FromSeconds(30)));
    }

    /// <summary>Copies text to the clipboard where the platform has one.</summary>
    static void CopyText(string text) =>
        MainThread.BeginInvokeOnMainThread(() => { try { Clipboard.Default.SetTextAsync(text); } catch { } });

    /// <summary>Toasts through the tray, looked up on first use (the tray is built from the launch queue).</summary>
    sealed class TrayToasts(Func<IToastNotifier> tray) : IToastNotifier
    {
        public void Show(string title, string message, AlertLevel level) => tray().Show(title, message, level);
    }
}
