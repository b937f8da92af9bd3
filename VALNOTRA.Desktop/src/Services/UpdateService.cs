using System;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using VALNOTRA.Desktop.Localization;
using VALNOTRA.Desktop.Models;
using VALNOTRA.Desktop.ViewModels;

namespace VALNOTRA.Desktop.Services;

/// <summary>Checks for, downloads and applies updates, and exposes the update state and
/// status line that the pages and the update banner bind to.</summary>
public sealed partial class UpdateService : ObservableObject, IUpdateNotice
{
    /// <summary>How often the periodic check runs.</summary>
    public static readonly TimeSpan CheckInterval = TimeSpan.FromHours(6);

    private readonly UpdateSettingsStore _store;
    private readonly UpdateEngine _engine;
    private readonly ILogger<UpdateService>? _log;
    private Timer? _timer;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanApply))]
    [NotifyPropertyChangedFor(nameof(IsBusy))]
    private UpdateState _state;

    // The line to show now: a resource key with its args, or raw
    // provider text, which is shown verbatim, never localized.
    private string? _statusKey;
    private string? _statusRaw;

    /// <summary>One-line update status, re-rendered on every status change and locale change.</summary>
    [ObservableProperty]
    private string _statusText = string.Empty;

    /// <summary>The version being offered ("" when none), shown on the banner button.</summary>
    [ObservableProperty]
    private string _availableVersion = string.Empty;
    private object[] _statusArgs = Array.Empty<object>();

    /// <summary>Raised when a check finds a version to install.</summary>
    public event Action<string>? UpdateFound;

    public UpdateService(UpdateSettingsStore store, UpdateApplyGuard? applyGuard = null, ILogger<UpdateService>? log = null)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _log = log;
        Settings = _store.Load();
        _engine = new UpdateEngine(
            Settings,
            (s, feed) => new VelopackBackend(s, feed),
            applyGuard,
            OnStatus,
            LocalizationResourceManager.Current["Update_NoGuard"]);
        _engine.Log = static m => DesktopLog.Default.Info("update", m);
        // Handler exceptions are swallowed here so a faulty subscriber cannot abort the engine's
        // check or download.
        _engine.OfferFound = v => { try { UpdateFound?.Invoke(v); } catch { /* UI notification must never break an update check */ } };
        // Seeds the idle line before any engine report, so the status text is never blank at first
        // bind.
        _statusKey = _engine.IdleKey();
        StatusText = RenderStatus();
        // The status is stored as a key plus args rather than as text, so a locale change can
        // re-render it in the new language.
        LocalizationResourceManager.Current.PropertyChanged += OnLocaleChanged;
    }

    /// <summary>User-editable settings (channel, beta, enabled) bound by the page.</summary>
    public UpdateSettings Settings { get; }

    /// <summary>True when an update is staged and waiting for a restart.</summary>
    public bool CanApply => State == UpdateState.ReadyToApply;

    /// <summary>True while a check or a download is in flight.</summary>
    public bool IsBusy => State is UpdateState.Checking or UpdateState.Downloading;

    /// <summary>
    /// Checks the configured feed once and, by default, begins downloading whatever it
    /// offers in the background. Failures are logged, never thrown.
    /// </summary>
    public async Task CheckForUpdatesAsync(bool downloadIfAvailable = true)
    {
        try
        {
            // ConfigureAwait(false) is fine here: the engine's status reports reach the UI through
            // OnStatus, which marshals itself.
            await _engine.CheckAsync(downloadIfAvailable).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log?.LogWarning(ex, "CheckForUpdatesAsync faulted");
        }
    }

    /// <summary>Begins the periodic check; does nothing if it is already running.</summary>
    public void StartPeriodicChecks()
    {
        if (_timer is null)
        {
            // The first check fires one interval after start, not at once; the result task is
            // discarded because CheckForUpdatesAsync never throws.
            _timer = new Timer(_ => _ = CheckForUpdatesAsync(), null, CheckInterval, CheckInterval);
        }
    }

    /// <summary>Decides whether applying a staged update is allowed now.</summary>
    public UpdateApplyVerdict EvaluateApply() => _engine.EvaluateApply();

    /// <summary>Applies the staged update and restarts the app.</summary>
    public Task<bool> ApplyAndRestartAsync() => Task.FromResult(_engine.Apply());

    /// <summary>Records that the operator is being asked about an apply, and for which version.</summary>
    public void LogApplyAsked() => DesktopLog.Default.Info("update",
        "apply: asked, version " + AvailableVersion + " is staged, waiting for the operator");

    /// <summary>Records how that question went.</summary>
    public void LogApplyAnswer(bool confirmed) => DesktopLog.Default.Info("update",
        confirmed ? "apply: operator confirmed" : "apply: operator cancelled");

    public async Task SwitchChannelAsync(string channel)
    {
        // An unchanged or rejected channel returns early, so no save and no feed check happen.
        if (!_engine.SetChannel(channel))
        {
            return;
        }

        _store.Save(Settings);
        // A download starts only when updates are enabled; disabled updates still check so the
        // status reflects the new channel.
        await CheckForUpdatesAsync(Settings.Enabled).ConfigureAwait(false);
    }

    public void SaveSettings()
    {
        _store.Save(Settings);
        // Saving first means the engine reacts to settings already on disk.
        _engine.SettingsChanged();
    }

    /// <summary>
    /// Applies an engine transition to the bindable state, always on the UI thread: the
    /// engine reports from a background task, and the page binds these.
    /// </summary>
    private void OnStatus(UpdateStatus st) => OnUi(() =>
    {
        // A found version just updates the banner's button: the state and the status line stay
        // where they were.
        if (st.Version is not null)
        {
            // Raw text, key and args are replaced together so RenderStatus never mixes a new key
            // with old args.
            AvailableVersion = st.Version;
            return;
        }

        State = st.State;
        _statusKey = st.Key;
        _statusArgs = st.Args;
        _statusRaw = st.Raw;
        StatusText = RenderStatus();
        if (st.Raw is not null)
        {
            // Unclassified provider text: logged as well as shown.
            DesktopLog.Default.Shown("update", st.Raw, LogLevel.Warn);
        }
    });

    /// <summary>
    /// Raw provider text takes precedence over the key; with neither, the line is empty.
    /// </summary>
    private string RenderStatus() => _statusRaw
        ?? (_statusKey is null ? string.Empty : LocFormat.Format(LocalizationResourceManager.Current[_statusKey], _statusArgs));

    private void OnLocaleChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        => OnUi(() => StatusText = RenderStatus());

    private static void OnUi(Action action)
    {
        try
        {
            // Runs inline when already on the UI thread, so ordering with the caller's own updates
            // is kept.
            if (Microsoft.Maui.ApplicationModel.MainThread.IsMainThread)
            {
                action();
                return;
            }

            // Queued rather than run synchronously, so a background engine thread never waits on
            // the UI.
            Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(action);
        }
        catch
        {
            // No app/dispatcher context (tests, or before MAUI is up): apply inline, best-effort.
            try { action(); } catch { }
        }
    }

    /// <summary>The real feed: Velopack over a feed URL.</summary>
    private sealed class VelopackBackend : IUpdateBackend
    {
        private readonly Velopack.UpdateManager _mgr;

        public VelopackBackend(UpdateSettings s, string feed)
        {
            // GitHub Releases is a first-class update source (public repo, no token): a GithubSource pointed at the repo's releases
            // feed, with the prerelease flag tied to the beta channel. A plain
            // http(s) feed still goes through UpdateManager directly.
            _mgr = feed.Contains("github.com", StringComparison.OrdinalIgnoreCase)
                ? new Velopack.UpdateManager(new Velopack.Sources.GithubSource(feed, null, s.IsBeta), ChannelOptions(s))
                : new Velopack.UpdateManager(feed, ChannelOptions(s));
        }

        /// <summary>Update options pinned to the settings' channel, never downgrading.</summary>
        private static Velopack.UpdateOptions ChannelOptions(UpdateSettings s) => new() { ExplicitChannel = s.EffectiveChannel(), AllowVersionDowngrade = false };

        public bool IsInstalled => _mgr.IsInstalled;

        public async Task<UpdateOffer?> CheckAsync()
        {
            Velopack.UpdateInfo? info = await _mgr.CheckForUpdatesAsync().ConfigureAwait(false);
            // A release with no version still yields an offer, shown as "?", so a found update is
            // not dropped.
            return info is null ? null : new UpdateOffer(info.TargetFullRelease?.Version?.ToString() ?? "?", info);
        }

        public Task DownloadAsync(UpdateOffer offer) => _mgr.DownloadUpdatesAsync((Velopack.UpdateInfo)offer.Handle);

        public void ApplyAndRestart(UpdateOffer offer)
            => AppCloseState.MarkThenRun(CloseReason.UpdateRestart, () => _mgr.ApplyUpdatesAndRestart((Velopack.VelopackAsset)(Velopack.UpdateInfo)offer.Handle));
    }
}
