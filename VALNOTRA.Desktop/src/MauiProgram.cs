using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using VALNOTRA.Control.Health;
using VALNOTRA.Desktop.Diagnostics.Crash;
using VALNOTRA.Desktop.Dialogs;
using VALNOTRA.Desktop.Health;
using VALNOTRA.Desktop.Localization;
using VALNOTRA.Desktop.Models;
using VALNOTRA.Desktop.RemoteLink;
using VALNOTRA.Desktop.Services;
using VALNOTRA.MultiBox.Windows;

namespace VALNOTRA.Desktop;

/// <summary>
/// The app's composition root: the MAUI app with <see cref="App"/>, and every service, page and
/// view model the app resolves, as one instance each.
/// </summary>
public static partial class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder.UseMauiApp<App>();
        AddServices(builder.Services);
        AddPages(builder.Services);
        var app = builder.Build();
        Start(app);
        return app;
    }

    /// <summary>Pages, view models and the tray (MauiProgram.Pages.cs).</summary>
    static partial void AddPages(IServiceCollection s);

    /// <summary>The starts that need the pages' services (MauiProgram.Pages.cs).</summary>
    static partial void StartPages(MauiApp app, Action<string, Action> started);

    /// <summary>Starts the app's services once its MAUI app is built; each start is logged.</summary>
    static void Start(MauiApp app)
    {
        var sp = app.Services;
        static void Started(string what, Action start)
        {
            try
            {
                start();
                DesktopLog.Default.Info("app", "started: " + what);
            }
            catch (Exception e) { DesktopLog.Default.Warn("app", $"start of {what} failed: {e.Message}"); }
        }

        var settings = sp.GetRequiredService<AppSettings>();
        Started("saved language", () => LocalizationResourceManager.Current.SetLocale(UiLocaleStore.Load()));
        Started("log detail and retention", () =>
        {
            DesktopLog.Default.Detailed = settings.IsDetailedLog;
            LogRetention.Prune(LogRetention.LogDirs(), settings.KeepLogsDays, DateTime.UtcNow);
        });
        Started("crash capture", () => DesktopCrashCapture.Install(new DesktopCrashCapture(null, Version)));
        Started("remote-link account guard", () => RemoteLinkAccountGuard.Install(sp.GetRequiredService<AccountStore>()));
        Started("health checks", () => sp.GetRequiredService<HealthService>().Start());
        Started("automation server setting", () => sp.GetRequiredService<McpHostService>().ApplyFromSettings());
        StartPages(app, Started);
    }

    static string Version => AboutInfo.ParseInformationalVersion(typeof(MauiProgram).Assembly
        .GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false)
        .OfType<System.Reflection.AssemblyInformationalVersionAttribute>().FirstOrDefault()?.InformationalVersion).Version;

    internal static void AddServices(IServiceCollection s)
    {
        // The delegates the view models take: UI text and the UI thread.
        s.AddSingleton<Func<string, string>>(_ => k => LocalizationResourceManager.Current[k]);
        s.AddSingleton<IUiDispatcher>(MauiUiDispatcher.Instance);
        s.AddSingleton<IDialogService, MauiDialogService>();

        // Settings and stores, each loaded from the data folder once.
        s.AddSingleton(_ => new GameInstanceService());
        s.AddSingleton(sp => sp.GetRequiredService<GameInstanceService>().Config);
        s.AddSingleton(_ => new AppSettingsStore());
        s.AddSingleton(sp => sp.GetRequiredService<AppSettingsStore>().Load());
        s.AddSingleton(_ => new AccountStore());
        s.AddSingleton(_ => new TeamStore());
        s.AddSingleton(_ => new LayoutStore());
        s.AddSingleton(_ => new LinkConfigStore());
        s.AddSingleton(_ => new BindStore());
        s.AddSingleton(_ => new CommandHistoryStore(CommandHistoryStore.DefaultPath));
        s.AddSingleton(_ => new OnboardingStateStore());
        s.AddSingleton(_ => new AlertSettingsStore());
        s.AddSingleton(sp => sp.GetRequiredService<AlertSettingsStore>().Load());
        s.AddSingleton(_ => new UpdateSettingsStore());
        s.AddSingleton(_ => new RemoteLinkSettingsStore());
        s.AddSingleton(sp => sp.GetRequiredService<RemoteLinkSettingsStore>().Load());
        s.AddSingleton(sp => new RemoteTrustStore(sp.GetRequiredService<RemoteLinkSettings>(),
            sp.GetRequiredService<RemoteLinkSettingsStore>().Save));
        s.AddSingleton(_ => new StartupRegistration());
        s.AddSingleton(_ => new PayloadFlagsService());
        s.AddSingleton(_ => new PayloadStagingService());

        // The operating system's side: the game processes, their windows and the injector.
        s.AddSingleton(_ => DesktopPlatform.Injector());
        s.AddSingleton(_ => DesktopPlatform.Processes());
        s.AddSingleton(_ => DesktopPlatform.WindowMover());
        s.AddSingleton(_ => DesktopPlatform.WindowStyler());
        s.AddSingleton(_ => DesktopPlatform.Foreground());
        s.AddSingleton(_ => DesktopPlatform.Focuser());
        s.AddSingleton(_ => DesktopPlatform.Metrics());
        s.AddSingleton(_ => DesktopPlatform.Toasts(null));
        s.AddSingleton(_ => new WindowCaptureService());
        s.AddSingleton<Func<int, ISessionControl>>(_ => ControlClientAdapter.ForPid);

        // Sessions: the roster of running clients, their commands, relay and health watch.
        s.AddSingleton(sp => new SquadRelayManager
        {
            // A launch hosts the relay as the saved link settings say (role on, pipe name).
            DesiredState = () => (sp.GetRequiredService<LinkConfigStore>().Config.FleetRelayEnabled, sp.GetRequiredService<LinkConfigStore>().Config.FleetRelayPipeName),
            StateLog = m => DesktopLog.Default.Info("relay", m),
        });
        s.AddSingleton<IPrimaryAnnouncer>(sp => new PrimaryAnnouncementService(sp.GetRequiredService<SquadRelayManager>()));
        s.AddSingleton(sp => new SessionRoster(sp.GetRequiredService<IGameProcessControl>(),
            sp.GetRequiredService<Func<int, ISessionControl>>(), sp.GetRequiredService<IUiDispatcher>(),
            collectPerf: true, text: sp.GetRequiredService<Func<string, string>>()));
        // Layouts applied to the running squads' windows (the Layouts page and the Sessions page's arrange).
        s.AddSingleton(sp =>
        {
            var roster = sp.GetRequiredService<SessionRoster>();
            return new LayoutArranger(sp.GetRequiredService<TeamStore>(), sp.GetRequiredService<LayoutStore>(),
                sp.GetRequiredService<IWindowMover>(), () => roster.Entries.ToList().Select(e => new LiveSessionRef(e.Pid, e.Hwnd, e.Character, e.Account)).ToList(),
                ScreenCatalog.Screens, sp.GetRequiredService<IWindowStyler>(), sp.GetRequiredService<Func<string, string>>());
        });
        s.AddSingleton(sp => new SessionActions(sp.GetRequiredService<IGameProcessControl>(),
            sp.GetRequiredService<Func<int, ISessionControl>>(), sp.GetRequiredService<IWindowFocuser>(),
            sp.GetRequiredService<Func<string, string>>()));
        s.AddSingleton(sp => new SessionCommandRouter(sp.GetRequiredService<Func<int, ISessionControl>>(),
            sp.GetRequiredService<LinkConfigStore>(), sp.GetRequiredService<Func<string, string>>()));
        s.AddSingleton(sp => new CommandSendFlow(sp.GetRequiredService<SessionCommandRouter>(), sp.GetRequiredService<CommandHistoryStore>()));
        s.AddSingleton(sp => new SessionHealthMonitor(sp.GetRequiredService<SessionRoster>()));
        s.AddSingleton<IBindTransport>(sp => new ControlBindTransport(sp.GetRequiredService<Func<int, ISessionControl>>(),
            sp.GetRequiredService<Func<string, string>>()));
        s.AddSingleton(sp => new BroadcastPauseBinds(sp.GetRequiredService<LinkConfigStore>(), sp.GetRequiredService<SquadRelayManager>(),
            sp.GetRequiredService<SessionRoster>(), sp.GetRequiredService<IBindTransport>()));

        // Launching: setup checks, the coordinator, the UI launch queue and the CLI verbs.
        s.AddSingleton(sp => new SetupChecks(sp.GetRequiredService<GlobalConfig>(), sp.GetRequiredService<AccountStore>(),
            sp.GetRequiredService<TeamStore>(), sp.GetRequiredService<PayloadFlagsService>(), sp.GetRequiredService<PayloadStagingService>(),
            DotNetRuntimeProbe.System, text: sp.GetRequiredService<Func<string, string>>()));
        s.AddSingleton(sp => new TeamLaunchCoordinator(sp.GetRequiredService<IGameInjector>(),
            pid => sp.GetRequiredService<Func<int, ISessionControl>>()(pid), sp.GetRequiredService<IGameProcessControl>(),
            sp.GetRequiredService<SquadRelayManager>(), sp.GetRequiredService<PayloadFlagsService>(), sp.GetRequiredService<IUiDispatcher>(),
            layouts: sp.GetRequiredService<LayoutStore>(), styler: sp.GetRequiredService<IWindowStyler>()));
        s.AddSingleton(sp => new LaunchFlow(sp.GetRequiredService<TeamLaunchCoordinator>(), sp.GetRequiredService<AccountStore>(),
            sp.GetRequiredService<GlobalConfig>(), sp.GetRequiredService<IGameProcessControl>(), sp.GetRequiredService<IWindowMover>(),
            sp.GetRequiredService<TeamStore>(), sp.GetRequiredService<IUiDispatcher>(), sp.GetRequiredService<IToastNotifier>(),
            sp.GetRequiredService<Func<string, string>>())
            { InterLaunchDelayMs = sp.GetRequiredService<AppSettings>().WaitBetweenCharactersMs });
        s.AddSingleton(sp => new SquadOps(sp.GetRequiredService<LaunchFlow>(), sp.GetRequiredService<TeamStore>(),
            sp.GetRequiredService<AccountStore>(), sp.GetRequiredService<IGameProcessControl>(),
            sp.GetRequiredService<Func<int, ISessionControl>>(), sp.GetRequiredService<Func<string, string>>(),
            sp.GetRequiredService<SessionHealthMonitor>()));
        s.AddSingleton(sp => new AppSessionRelauncher(sp.GetRequiredService<TeamLaunchCoordinator>(), sp.GetRequiredService<AccountStore>(),
            sp.GetRequiredService<GameInstanceService>(), sp.GetRequiredService<LaunchFlow>()));
        s.AddSingleton(sp => new McpHostService(sp.GetRequiredService<AppSettings>(), sp.GetRequiredService<ILoggerFactory>(),
            sp.GetRequiredService<IGameProcessControl>(), sp.GetRequiredService<SquadOps>()));
        s.AddSingleton(sp => new AppExitSequence(sp.GetRequiredService<AppSettings>(), sp.GetRequiredService<IGameProcessControl>(),
            sp.GetRequiredService<McpHostService>()));
        s.AddSingleton(sp => new UpdateApplyGuard(sp.GetRequiredService<IGameProcessControl>(),
            () => PayloadFiles(sp.GetRequiredService<GlobalConfig>()), text: sp.GetRequiredService<Func<string, string>>()));

        // The app's own health: setup rows, add-in files, relay and settings, plus each client's report.
        s.AddSingleton(sp =>
        {
            var text = sp.GetRequiredService<Func<string, string>>();
            var config = sp.GetRequiredService<GlobalConfig>();
            var relay = sp.GetRequiredService<SquadRelayManager>();
            var checks = sp.GetRequiredService<SetupChecks>();
            string? settingsError = null;
            StoreFile.Subscribe(n => settingsError = n.ToString());
            return new DesktopHealth(checks.EvaluateAll,
                () => sp.GetRequiredService<PayloadStagingService>().CheckStale(checks.PayloadDir, text),
                () => relay.Status.Enabled, () => (relay.Status.Hosting, relay.Status.Error), () => settingsError,
                () => sp.GetRequiredService<PayloadStagingService>().ReadBundleInfo(checks.PayloadDir).Config,
                text: text, logFolder: () => DesktopPaths.LogDirChoice);
        });
        s.AddSingleton(sp =>
        {
            var roster = sp.GetRequiredService<SessionRoster>();
            var desktop = sp.GetRequiredService<DesktopHealth>();
            return new HealthService(desktop.Run,
                () => roster.Entries.Select(e => (e.Pid, e.SessionName)).ToList(),
                pid => HealthFiles.TryReadPid(LogPaths.UserLogDir() ?? "", pid),
                ui: sp.GetRequiredService<IUiDispatcher>());
        });
    }

    /// <summary>The payload folder's files, which an update must not replace while a client holds them.</summary>
    static IEnumerable<string> PayloadFiles(GlobalConfig config)
    {
        var dir = Path.GetDirectoryName(config.NativeDllPath);
        return dir != null && Directory.Exists(dir) ? Directory.EnumerateFiles(dir) : [];
    }
}
