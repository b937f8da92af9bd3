using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using VALNOTRA.Desktop.Diagnostics.Logs;
using VALNOTRA.Desktop.Dialogs;
using VALNOTRA.Desktop.Health;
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

        // The tray and the session alerts it shows; launch toasts go to the tray once it exists.
        s.AddSingleton(sp => new TrayService(sp.GetRequiredService<AlertSettings>(), sp.GetRequiredService<AlertSettingsStore>(),
            sp.GetRequiredService<ControlCenterViewModel>(),
            tray => new SessionAlertService(sp.GetRequiredService<SessionHealthMonitor>(), sp.GetRequiredService<AlertSettings>(),
                DesktopPlatform.Toasts(tray), sp.GetRequiredService<AccountStore>(),
                sp.GetRequiredService<AppSessionRelauncher>().RelaunchAsync,
                name => sp.GetRequiredService<SessionRoster>().Entries.Any(e => string.Equals(e.Character, name, StringComparison.OrdinalIgnoreCase)),
                text: sp.GetRequiredService<Func<string, string>>())));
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
            ScreenCatalog.Screens));
        s.AddSingleton(sp => new SessionsViewModel(sp.GetRequiredService<ControlCenterViewModel>(), sp.GetRequiredService<TeamStore>(),
            sp.GetRequiredService<IDialogService>(), sp.GetRequiredService<IPrimaryAnnouncer>(), sp.GetRequiredService<IUiDispatcher>(),
            sp.GetRequiredService<Func<string, string>>(), sp.GetRequiredService<Func<string, Task>>(), () => DesktopLog.Default.Tail(200),
            launch: sp.GetRequiredService<LaunchFlow>(), squad: sp.GetRequiredService<SquadViewModel>(),
            dash: sp.GetRequiredService<DashboardViewModel>(), ops: sp.GetRequiredService<SquadOps>()));
        s.AddSingleton(sp =>
        {
            var flow = sp.GetRequiredService<LaunchFlow>();
            return new CharactersViewModel(sp.GetRequiredService<AccountStore>(), sp.GetRequiredService<IDialogService>(),
                sp.GetRequiredService<TeamStore>(), flow.LaunchCharacterAsync, sp.GetRequiredService<Func<string, string>>(),
                isBusy: () => flow.IsBusy);
        });
        s.AddSingleton(sp => new OnboardingViewModel(sp.GetRequiredService<SetupChecks>(), sp.GetRequiredService<OnboardingStateStore>(),
            sp.GetRequiredService<GameInstanceService>().Config, sp.GetRequiredService<GameInstanceService>().SaveConfigCopy,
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
        // TODO [F]/[G]: NotificationHub and its tab view models, RemoteLinkService/Controller/ViewModel,
        // SentLedger/SentReportsViewModel, IReportSender, InstallIdentity, ReportProblemLauncher
        // (see /work/notes/K-todo.md).

        // Pages: one instance each, as ShellPageCache reuses them; the pushed squad editor route
        // resolves from the services too.
        s.AddSingleton<LaunchPage>();
        s.AddSingleton<SessionsPage>();
        s.AddSingleton<SquadsPage>();
        s.AddSingleton<AccountsPage>();
        s.AddSingleton<LayoutsPage>();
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
        started("update checks", () => sp.GetRequiredService<UpdateService>().StartPeriodicChecks());
    }

    /// <summary>Toasts through the tray, looked up on first use (the tray is built from the launch queue).</summary>
    sealed class TrayToasts(Func<IToastNotifier> tray) : IToastNotifier
    {
        public void Show(string title, string message, AlertLevel level) => tray().Show(title, message, level);
    }
}
