using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;
using VALNOTRA.Control;
using VALNOTRA.Desktop.Diagnostics.Crash;
using VALNOTRA.Desktop.Diagnostics.Report;
using VALNOTRA.Desktop.Dialogs;
using VALNOTRA.Desktop.Localization;
using VALNOTRA.Desktop.Models;
using VALNOTRA.Desktop.RemoteLink;
using VALNOTRA.Desktop.ReleaseNotes;
using VALNOTRA.Desktop.Services;


namespace VALNOTRA.Desktop.ViewModels;

public sealed partial class SettingsViewModel : ObservableObject
{
    /// <summary>Language combo order: English, then Simplified Chinese.</summary>
    private static readonly string[] LanguageTags = { "en", "zh-Hans" };

    /// <summary>How long after the last URL keystroke before the value saves.</summary>
    private static readonly TimeSpan FeedUrlSaveDelay = TimeSpan.FromMilliseconds(1500);

    private static LocalizationResourceManager L => LocalizationResourceManager.Current;

    public string[] LanguageOptions { get; } = { "English", "简体中文" };

    /// <summary>
    /// The active language of the interface; writing a new value switches the running
    /// app and saves the choice for next launch. The combo also raises its change
    /// events when the collection underneath it is repopulated (for example on a
    /// language switch), re-writing the value at hand; an unchanged value writes
    /// nothing.
    /// </summary>
    public int SelectedLanguageIndex
    {
        get => _selectedLanguageIndex;
        set
        {
            // Out-of-range indexes and the current index both return early. This is why the combo
            // re-raising its change events after a repopulate causes no second locale switch or
            // save.
            if (value < 0 || value >= LanguageTags.Length || value == _selectedLanguageIndex)
                return;
            _selectedLanguageIndex = value;
            var locale = LanguageTags[value];
            // The locale is switched before the refreshes below, so every line they recompute is
            // read in the new language.
            LocalizationResourceManager.Current.SetLocale(locale);
            UiLocaleStore.Save(locale);
            // Bundle lines are localized — refresh them in the new language.
            RefreshBundleInfo();
            RefreshLocalisedLines();
            OnPropertyChanged(nameof(SelectedLanguageIndex));
        }
    }

    private readonly GameInstanceService _svc;
    private readonly PayloadStagingService _staging;
    private readonly PayloadFlagsService _flags;
    private readonly IDialogService _dialogs;
    private int _selectedLanguageIndex;

    /// <summary>
    /// The update-feed URL exactly as the user typed it; saved once typing pauses
    /// or when committed.
    /// </summary>
    private string _feedUrlDraft;

    private readonly DebouncedAction _feedUrlSave;

    private readonly AppSettings _appSettings;
    private readonly AppSettingsStore _appStore;
    private readonly StartupRegistration _startup;
    private readonly TeamStore _teams;
    private readonly RemoteLinkSettings _remoteSettings;
    private readonly RemoteLinkSettingsStore _remoteStore;
    private readonly LaunchFlow _launchFlow;
    private readonly McpHostService _mcpHost;
    // Each store a settings import can write, with how it takes its file again.
    private readonly (string Path, Action Load)[] _stores;
    private ReleaseNotesBook? _notesBook;
    private RelayReachability? _probe;

    /// <summary>Updater state and actions for the Settings page (shared across pages).</summary>
    public UpdateService Updates { get; }

    /// <summary>Whether the automatic check runs at all — backed by Updates.Settings, persisted on change.</summary>
    public bool UpdateEnabled
    {
        get => Updates.Settings.Enabled;
        set
        {
            if (Updates.Settings.Enabled == value) return;
            Updates.Settings.Enabled = value;
            Updates.SaveSettings();
            OnPropertyChanged(nameof(UpdateEnabled));
        }
    }

    /// <summary>The feed URL shown in the box — the in-progress draft, not only the saved value.</summary>
    public string UpdateFeedUrl
    {
        get => _feedUrlDraft;
        set
        {
            value ??= "";
            if (_feedUrlDraft == value) return;
            _feedUrlDraft = value;
            OnPropertyChanged(nameof(UpdateFeedUrl));
            // Each keystroke reschedules the debounced save, so only a pause of FeedUrlSaveDelay
            // (1.5 s) after the last change persists the draft.
            _feedUrlSave.Schedule();
        }
    }

    /// <summary>Persist the feed URL now — pending debounce included.</summary>
    [RelayCommand]
    private void CommitFeedUrl()
    {
        // Cancelling first keeps a still-pending debounced save from firing again after this
        // explicit commit.
        _feedUrlSave.Cancel();
        // Only the trimmed text is stored, while the draft keeps the user's spaces. The unchanged
        // check compares trimmed values, so trailing spaces alone never rewrite the file.
        var typed = _feedUrlDraft.Trim();
        if (Updates.Settings.FeedUrl == typed) return;
        Updates.Settings.FeedUrl = typed;
        Updates.SaveSettings();
    }

    /// <summary>Whether pre-release builds count as newer — backed by Updates.Settings, persisted on change.</summary>
    public bool UpdateAllowPrerelease
    {
        get => Updates.Settings.AllowPrerelease;
        set
        {
            if (Updates.Settings.AllowPrerelease == value) return;
            Updates.Settings.AllowPrerelease = value;
            Updates.SaveSettings();
            OnPropertyChanged(nameof(UpdateAllowPrerelease));
        }
    }

    /// <summary>The payload config flags, edited per key. Public so the page deals with it directly.</summary>
    public PayloadConfigEditorViewModel FlagEditor { get; }

    /// <summary>The launch settings shown on the Settings page.</summary>
    public LaunchSettingsViewModel LaunchSettings { get; }

    /// <summary>System-health section — the checks rerun when Settings opens, not on a timer.</summary>
    public HealthViewModel Health { get; }

    /// <summary>Outbox console section — the unified monitor of shippable diagnostic reports and their destinations.</summary>
    public SentReportsViewModel Sent { get; }

    public SettingsViewModel(GameInstanceService svc, PayloadStagingService staging,
        PayloadFlagsService flags, UpdateService updates, IDialogService dialogs,
        AppSettings appSettings, AppSettingsStore appStore, StartupRegistration startup,
        TeamStore teams, RemoteLinkSettings remoteSettings,
        RemoteLinkSettingsStore remoteStore, LaunchFlow launchFlow,
        HealthViewModel health, SentReportsViewModel sent,
        McpHostService mcpHost, AccountStore accounts, LayoutStore layouts, LinkConfigStore links,
        BindStore binds, CommandHistoryStore history, AlertSettingsStore alertStore, TrayService tray)
    {
        _stores = [(svc.Path, svc.Reload), (accounts.Path, accounts.Load), (teams.Path, () => teams.ReloadIfChanged(TimeSpan.Zero)),
            (layouts.Path, layouts.Load), (links.Path, links.Load), (binds.Path, binds.Load), (history.Path, history.Load),
            (alertStore.Path, tray.ReloadSettings)];
        _appSettings = appSettings;
        _appStore = appStore;
        _startup = startup;
        _teams = teams;
        this.Health = health;
        this.Sent = sent;
        _remoteSettings = remoteSettings;
        _remoteStore = remoteStore;
        _launchFlow = launchFlow;
        _mcpHost = mcpHost;
        _svc = svc;
        // The key lookup goes through L on every call, so the launch settings follow a later
        // language switch.
        LaunchSettings = new LaunchSettingsViewModel(svc.Config, svc.SaveConfig, dialogs, null, key => L[key]);
        _staging = staging;
        _flags = flags;
        _dialogs = dialogs;
        Updates = updates;

        // Follow whatever language is active right now: the saved choice applied at
        // startup, or the system language on a first run.
        _selectedLanguageIndex = Array.IndexOf(LanguageTags, LocalizationResourceManager.Current.CurrentLocale);
        if (_selectedLanguageIndex < 0) _selectedLanguageIndex = 0;

        // Save once typing has paused; CommitFeedUrl still saves at once.
        _feedUrlDraft = updates.Settings.FeedUrl;
        // The debounced callback is posted to the main thread, so CommitFeedUrl and its settings
        // write run there whichever thread the delay ends on.
        _feedUrlSave = new DebouncedAction(
            () => MainThread.BeginInvokeOnMainThread(CommitFeedUrl),
            FeedUrlSaveDelay,
            ex => GameInstanceService.Log($"Settings: feed URL save failed: {ex.Message}"));

        // The backing field is set before FlagEditor and RefreshBundleInfo are created or run,
        // because both read PayloadDir.
        _payloadDir = Path.GetDirectoryName(_svc.Config.NativeDllPath) ?? "";
        FlagEditor = new PayloadConfigEditorViewModel(_flags,
            () => PayloadDir, dialogs, null, key => L[key]);
        RefreshBundleInfo();
        // The stored flag is overwritten with the registry's real state at construction, so a
        // stale saved value never shows.
        _appSettings.StartWithWindows = _startup.IsEnabled();
        ApplyWait();
        // Keep the shown location/found line in step when Auto writes in GameExePath later.
        LaunchSettings.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(LaunchSettingsViewModel.GameExePath))
            {
                OnPropertyChanged(nameof(GameLocation));
                OnPropertyChanged(nameof(GameFound));
                OnPropertyChanged(nameof(GameFoundText));
            }
        };
    }

    /// <summary>Recompute every localized display line from its format key.</summary>
    private void RefreshLocalisedLines()
    {
        foreach (var name in new[]
                 {
                     nameof(WaitOptions), nameof(KeepLogsOptions), nameof(LogDetailOptions), nameof(ChannelOptions),
                     nameof(VersionLine), nameof(AboutVersionText), nameof(AddinLine), nameof(InstalledBuildText),
                     nameof(GameLocation), nameof(GameFoundText), nameof(DeveloperToggleText)
                 })
            OnPropertyChanged(name);
        RefreshLogSummary();
        // Pin rows carry localized labels. They are rebuilt only while the pins section is shown,
        // since ShowSection rebuilds them when it is opened.
        if (_section == SecPins) RebuildPins();
    }

    /// <summary>
    /// Shows a pending section request, then reloads the values shown, since the
    /// window is reused across opens.
    /// </summary>
    public void Activate()
    {
        ShowPendingSection();
        RefreshShown();
    }

    /// <summary>
    /// Show and consume a pending section request — once per window, so a user
    /// switching pages afterwards is never ping-ponged back.
    /// </summary>
    public void ShowPendingSection()
    {
        var pending = PendingSection;
        if (pending == null) return;
        // The static request is cleared before the section is shown, so later activations of the
        // same window never jump back to it.
        PendingSection = null;
        ShowSection(pending);
    }

    /// <summary>The reused window should not remember the last section as the next open's page.</summary>
    public void ResetForNextOpen() => ShowSection(SecGeneral);

    /// <summary>Reload everything the pages show from disk — also a page's own Refresh.</summary>
    public void RefreshShown()
    {
        Health.Refresh();
        OnPropertyChanged(nameof(StartWithWindows));
        OnPropertyChanged(nameof(AllowAutomationTools));
        RefreshLogSummary();
        OnPropertyChanged(nameof(GameLocation));
        OnPropertyChanged(nameof(GameFound));
        OnPropertyChanged(nameof(GameFoundText));
        LaunchSettings.Refresh();
        // PayloadDir must be recomputed before RefreshBundleInfo and the flag refresh, which both
        // read it, or they would report on the previous folder.
        PayloadDir = Path.GetDirectoryName(_svc.Config.NativeDllPath) ?? "";
        RefreshBundleInfo();
        RefreshFlags();
    }

    private void RefreshFlags() => FlagEditor.Refresh();

    [RelayCommand]
    private void RefreshBundleInfo()
    {
        var info = _staging.ReadBundleInfo(PayloadDir);
        BundleFound = info.Found;
        // Invariant culture keeps the staged time in one fixed shape in every UI language.
        BundleStaged = info.Found
            ? info.StagedUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
            : L["Settings_BundleNoManifest"];
        BundleConfig = info.Config;
        BundleRelease = info.Release;
        BundleNative = info.Native;
        BundleFileCount = info.FileCount;
        OnPropertyChanged(nameof(InstalledBuildText));
        OnPropertyChanged(nameof(AddinLine));
    }

    /// <summary>
    /// Open the onboarding wizard again. Not gated on the wizard's own completion:
    /// this is the repair path for a broken backend.
    /// </summary>
    [RelayCommand]
    private Task RunSetupGuideAsync() => ShellNav.GoAsync("Onboarding");

    // --- About box ---

    [RelayCommand]
    private void OpenDataFolder() => OpenFolder(About.DataDirectory);

    // A folder shows as a link only when AboutInfo.IsOpenableFolder says it can be
    // opened; otherwise its path shows as plain text.
    public bool AppFolderIsLink => AboutInfo.IsOpenableFolder(About.AppDirectory);
    public bool AppFolderIsText => !AppFolderIsLink;
    public bool DataFolderIsLink => AboutInfo.IsOpenableFolder(About.DataDirectory);
    public bool DataFolderIsText => !DataFolderIsLink;
    public bool UserDataFolderIsLink => AboutInfo.IsOpenableFolder(About.UserDataDirectory);
    public bool UserDataFolderIsText => !UserDataFolderIsLink;
    public bool LogsFolderIsLink => AboutInfo.IsOpenableFolder(About.LogDirectory);
    public bool LogsFolderIsText => !LogsFolderIsLink;

    /// <summary>Shared by every folder link in the About box and Log box.</summary>
    [RelayCommand]
    private void OpenFolderLink(string? dir)
    {
        try
        {
            if (AboutInfo.TryOpenFolder(dir, d =>
                {
                    var psi = new ProcessStartInfo(d) { UseShellExecute = true };
                    // Only the returned process handle is disposed; the opened Explorer window
                    // keeps running.
                    Process.Start(psi)?.Dispose();
                }))
                AboutStatus = "";
        }
        catch (Exception ex)
        {
            // The exception text is appended after the localized prefix, so it shows in whatever
            // language the system produced it.
            AboutStatus = L["Settings_AboutOpenFailed"] + " " + ex.Message;
            GameInstanceService.Log($"Settings: open folder failed: {dir} - {ex.Message}");
        }
    }

    /// <summary>Copy the About box's own contents to the clipboard (version, OS, paths, UA) for bug reports.</summary>
    [RelayCommand]
    private async Task CopyDiagnosticsAsync()
    {
        try
        {
            // The report and the start block are joined with a platform newline before the
            // logger's Diagnostics wrapping.
            var text = DesktopLog.Default.Diagnostics(About.ToReport() + Environment.NewLine +
                DesktopLogger.StartBlock(About.DisplayVersion, _svc.Config.NativeDllPath,
                    About.OperatingSystem, About.DataDirectory));
            await Clipboard.Default.SetTextAsync(text);
            AboutStatus = L["Settings_AboutCopied"];
            DesktopLog.Default.Shown("settings", AboutStatus);
        }
        catch (Exception ex)
        {
            AboutStatus = L["Settings_AboutCopyFailed"] + " " + ex.Message;
        }
    }

    /// <summary>Open a folder in Explorer, creating it first if missing.</summary>
    private void OpenFolder(string dir)
    {
        // Blank paths are ignored. Otherwise the folder is created first, so opening a
        // not-yet-used data folder still works.
        if (string.IsNullOrWhiteSpace(dir)) return;
        try
        {
            Directory.CreateDirectory(dir);
            var psi = new ProcessStartInfo(dir) { UseShellExecute = true };
            Process.Start(psi)?.Dispose();
            AboutStatus = "";
        }
        catch (Exception ex)
        {
            AboutStatus = L["Settings_AboutOpenFailed"] + " " + ex.Message;
            GameInstanceService.Log($"Settings: open folder failed: {dir} - {ex.Message}");
        }
    }

    /// <summary>Saves a pending feed URL, then checks for updates.</summary>
    [RelayCommand]
    private Task CheckForUpdatesAsync()
    {
        // The draft is committed first, so the check uses the URL just typed rather than waiting
        // out the debounce.
        CommitFeedUrl();
        return Updates.CheckForUpdatesAsync(downloadIfAvailable: true);
    }

    [RelayCommand]
    private Task ApplyUpdateAsync() => UpdateApplyFlow.RunAsync(Updates, _dialogs);


    private static LocalizationResourceManager Lr => LocalizationResourceManager.Current;

    /// <summary>Formatted from the active locale's own format template, not the string's literal shape, since localized strings shift specifier order/count.</summary>
    private static string Tr(string key, params object[] args) =>
        args.Length == 0 ? Lr[key] : LocFormat.Format(Lr[key], args);

    /// <summary>
    /// Cross-window request to show one section on open. Consumed exactly once
    /// when the window opens.
    /// </summary>
    public static string? PendingSection { get; set; }

    // --- section routing ---
    // Settings shows one section at a time; the XAML binds a visibility per section.

    public const string SecGeneral = "general";
    public const string SecRemote = "remote";
    public const string SecPins = "pins";
    public const string SecHotkeys = "hotkeys";
    public const string SecKeyMaps = "keymaps";
    public const string SecAdvanced = "advanced";

    /// <summary>The section on — the XAML binds a visibility per section.</summary>
    public string Section => _section;

    public bool IsGeneral => _section == SecGeneral;
    public bool IsRemote => _section == SecRemote;
    public bool IsPins => _section == SecPins;
    public bool IsHotkeys => _section == SecHotkeys;
    public bool IsKeyMaps => _section == SecKeyMaps;
    public bool IsAdvanced => _section == SecAdvanced;

    [RelayCommand]
    private void ShowSection(string? id)
    {
        // A null or empty id, or the section already shown, changes nothing and raises no
        // SectionChanged.
        if (string.IsNullOrEmpty(id) || id == _section) return;
        _section = id;
        foreach (var p in new[] { nameof(Section), nameof(IsGeneral), nameof(IsRemote),
                                  nameof(IsPins), nameof(IsHotkeys), nameof(IsKeyMaps), nameof(IsAdvanced) })
            OnPropertyChanged(p);
        // Squads may have been added or renamed elsewhere, so the list is rebuilt each time the
        // pins section opens.
        if (id == SecPins) RebuildPins();
        // Refresh the log summary when a section showing it is shown.
        if (id == SecGeneral || id == SecAdvanced) RefreshLogSummary();
        // The crash-dump backup row reads the registry, so it is reread only when the advanced
        // section opens.
        if (id == SecAdvanced) RefreshWer();
        SectionChanged?.Invoke(id);
    }

    /// <summary>Raised after the section shown changes.</summary>
    public event Action<string>? SectionChanged;

    private AppSettings App => _appSettings;

    public string GameLocation => string.IsNullOrWhiteSpace(LaunchSettings.GameExePath)
        ? Tr("Settings_GameNotSet") : LaunchSettings.GameExePath;

    public bool GameFound => !string.IsNullOrWhiteSpace(LaunchSettings.GameExePath)
        && File.Exists(LaunchSettings.GameExePath);

    public string GameFoundText => GameFound ? Tr("Settings_GameFound") : Tr("Settings_GameMissing");

    public string[] WaitOptions => new[]
    {
        Tr("Settings_WaitNone"), Tr("Settings_WaitSecFmt", 1.5), Tr("Settings_WaitSecFmt", 5), Tr("Settings_WaitSecFmt", 15)
    };

    public int SelectedWaitIndex
    {
        get
        {
            var i = Array.IndexOf(AppSettings.WaitChoices, App.WaitBetweenCharactersSec);
            // A stored delay that is not among WaitChoices shows as index 1, without rewriting the
            // stored value.
            return i >= 0 ? i : 1;
        }
        set
        {
            if (value < 0 || value >= AppSettings.WaitChoices.Length) return;
            // An unchanged choice returns before saving, so reselecting the same entry writes
            // nothing.
            if (AppSettings.WaitChoices[value] == App.WaitBetweenCharactersSec) return;
            App.WaitBetweenCharactersSec = AppSettings.WaitChoices[value];
            SaveApp();
            // The new delay is pushed to LaunchFlow at once, so the next launch sequence uses it
            // without a restart.
            ApplyWait();
            OnPropertyChanged(nameof(SelectedWaitIndex));
        }
    }

    public void ApplyWait() => _launchFlow.InterLaunchDelayMs = App.WaitBetweenCharactersMs;

    public bool CloseClientsOnExit
    {
        get => App.CloseClientsOnExit;
        set
        {
            if (App.CloseClientsOnExit == value) return;
            App.CloseClientsOnExit = value;
            SaveApp();
            OnPropertyChanged(nameof(CloseClientsOnExit));
        }
    }

    public bool CloseToTray
    {
        get => App.CloseToTray;
        set
        {
            if (App.CloseToTray == value) return;
            App.CloseToTray = value;
            SaveApp();
            OnPropertyChanged(nameof(CloseToTray));
        }
    }

    /// <summary>Read from the registry itself, so the box always shows what Windows will do.</summary>
    public bool StartWithWindows
    {
        get => _startup.IsEnabled();
        set
        {
            if (_startup.IsEnabled() == value) return;
            // Environment.ProcessPath is what gets registered. A failed write is only logged; the
            // value below is read back either way.
            if (!_startup.Set(value, Environment.ProcessPath))
                GameInstanceService.Log("Settings: start-with-Windows registry write failed");
            // The saved flag takes what the registry now says rather than the requested value, so
            // a failed write leaves the two in agreement.
            App.StartWithWindows = _startup.IsEnabled();
            SaveApp();
            OnPropertyChanged(nameof(StartWithWindows));
        }
    }

    private void SaveApp() => _appStore.Save(_appSettings);

    /// <summary>Process-local; resets on app restart.</summary>
    public bool DeveloperOpen
    {
        get => _developerOpen;
        set
        {
            if (_developerOpen == value) return;
            _developerOpen = value;
            OnPropertyChanged(nameof(DeveloperOpen));
            OnPropertyChanged(nameof(DeveloperToggleText));
        }
    }

    public string DeveloperToggleText =>
        Tr(_developerOpen ? "Settings_DeveloperHide" : "Settings_DeveloperShow");

    [RelayCommand]
    private void ToggleDeveloper() => DeveloperOpen = !DeveloperOpen;

    private bool _developerOpen;

    /// <summary>Which squad the editor is showing; -1 when there are none.</summary>
    public int SelectedPinSquadIndex
    {
        get => _pinSquadIndex;
        set
        {
            if (value == _pinSquadIndex) return;
            _pinSquadIndex = value;
            OnPropertyChanged(nameof(SelectedPinSquadIndex));
            BuildPinRows();
        }
    }

    public bool HasPinSquads => PinSquads.Count > 0;

    public bool HasNoPinSquads => PinSquads.Count == 0;

    /// <summary>
    /// Rebuild the squad list and keep the chosen squad by NAME.
    /// </summary>
    private void RebuildPins()
    {
        // The chosen squad is remembered by name, because the index can point elsewhere once the
        // list is rebuilt.
        var keep = PinSquads.Count > 0 && _pinSquadIndex >= 0 && _pinSquadIndex < PinSquads.Count
            ? PinSquads[_pinSquadIndex] : null;
        PinSquads.Clear();
        foreach (var t in _teams.Teams) PinSquads.Add(t.Name);
        // A squad that has vanished gives IndexOf -1, which is clamped to the first squad. With no
        // squads the index is 0 over an empty list, and PinTeam is then null.
        _pinSquadIndex = keep == null ? 0 : Math.Max(0, PinSquads.IndexOf(keep));
        OnPropertyChanged(nameof(SelectedPinSquadIndex));
        OnPropertyChanged(nameof(HasPinSquads));
        OnPropertyChanged(nameof(HasNoPinSquads));
        BuildPinRows();
    }

    /// <summary>
    /// Any index outside the list yields no team, so the row build and the toggle handler both do
    /// nothing.
    /// </summary>
    private Team? PinTeam => _pinSquadIndex < 0 || _pinSquadIndex >= PinSquads.Count
        ? null : _teams.FindTeam(PinSquads[_pinSquadIndex]);

    private void BuildPinRows()
    {
        PinRows.Clear();
        var team = PinTeam;
        if (team == null) return;
        var pins = SessionsLogic.PinsOf(team);
        foreach (var c in SessionsLogic.Catalog)
            PinRows.Add(new PinRow(c, L[c.KeyLabel], L[c.KeyHint],
                pins.Contains(c.Id, StringComparer.OrdinalIgnoreCase), OnPinChanged));
    }

    /// <summary>
    /// Change a pin by the CATALOGUE, not the list shown at toggle time: a tap that
    /// lands right after its row was rebuilt must not flip the opposite way. The row
    /// is reset to what the model says it is, so one rejected tap drifts nothing.
    /// </summary>
    private void OnPinChanged(PinRow row, bool want)
    {
        var team = PinTeam;
        if (team == null) return;
        var has = SessionsLogic.PinsOf(team).Contains(row.Command.Id, StringComparer.OrdinalIgnoreCase);
        // TogglePin flips the state, so it is called only when the model differs from the wanted
        // value. A repeated tap therefore never undoes itself.
        if (has != want) SessionsLogic.TogglePin(team, row.Command.Id);   // want==has → nothing to do
        var now = SessionsLogic.PinsOf(team).Contains(row.Command.Id, StringComparer.OrdinalIgnoreCase);
        // The model is reread after the toggle. If it still differs from the wanted value, the row
        // is set back to what the model holds.
        if (now != want) row.Reset(now);
        // A failed save is only logged. The in-memory pin change stays and is written by the next
        // successful save.
        try { _teams.Save(); } catch (Exception ex) { GameInstanceService.Log($"Settings: pins save failed: {ex.Message}"); }
    }

    public ObservableCollection<string> PinSquads { get; } = new();
    public ObservableCollection<PinRow> PinRows { get; } = new();
    private int _pinSquadIndex;

    /// <summary>Recompute the log-folder summary off the UI thread.</summary>
    private void RefreshLogSummary()
    {
        // Summarizing walks the log folders on a pool thread, so a large folder does not stall the
        // page.
        Task.Run(() => LogRetention.Summarize(LogRetention.LogDirs())).ContinueWith(t =>
        {
            // A faulted or cancelled summary leaves the previous text in place.
            if (t.Status != TaskStatus.RanToCompletion) return;
            var s = t.Result;
            // The result is posted back to the main thread, because LogSummary is bound to the UI.
            MainThread.BeginInvokeOnMainThread(() =>
                LogSummary = Tr("Settings_LogSummaryFmt", s.Files, FormatBytes(s.Bytes)));
        }, TaskScheduler.Default);
    }

    /// <summary>Binary units — the size the user sees is the disk space freed.</summary>
    internal static string FormatBytes(long b)
    {
        // Divides by 1024 at each step. For example, 5,368,709,120 bytes gives "5.0 GB". The
        // decimal separator follows the current culture.
        if (b >= 1024L * 1024 * 1024) return (b / 1024.0 / 1024 / 1024).ToString("0.0") + " GB";
        if (b >= 1024L * 1024) return (b / 1024.0 / 1024).ToString("0.0") + " MB";
        // Integer division truncates, so 1,536 bytes shows "1 KB". Anything under 1 KB, zero
        // included, is raised to "1 KB".
        return Math.Max(1L, b / 1024).ToString() + " KB";
    }

    public string AboutVersionText =>
        About.IsLocalBuild ? Tr("Settings_LocalBuildFmt", About.UserVersion) : About.UserVersion;
    public string VersionLine => Tr("Settings_VersionFmt", AboutVersionText);

    /// <summary>Notes for the running release — loaded on first access from the app folder.</summary>
    public ReleaseNotesBook ReleaseNotes =>
        _notesBook ?? (_notesBook = ReleaseNotesBook.Load(About.AppDirectory, About.Version));

    /// <summary>Whether there is anything to offer under the version line — decides link against plain text.</summary>
    public bool HasReleaseNotes => ReleaseNotes.HasNotes;

    public string AddinLine => !BundleFound
        ? Tr("Settings_AddinNone")
        : Tr("Settings_AddinBuildFmt",
            string.IsNullOrEmpty(BundleRelease) ? Tr("Settings_LocalBuildFmt", About.UserVersion) : BundleRelease);

    [RelayCommand]
    private void VerifyFiles()
    {
        // Bundle info is reread first, so the verdict reflects the folder as it is now.
        RefreshBundleInfo();
        if (!BundleFound)
        {
            VerifyText = Tr("Settings_VerifyNone");
            return;
        }
        if (!BundleNative)
        {
            VerifyText = Tr("Settings_VerifyNoNative");
            return;
        }
        // The staleness check runs only with a bundle and a native file present; the returns above
        // cover the other cases.
        var stale = _staging.CheckStale(PayloadDir, key => L[key]);
        VerifyText = stale.IsStale ? Tr("Settings_VerifyStaleFmt", stale.Reason) : Tr("Settings_VerifyOk");
    }

    public string InstalledBuildText => !BundleFound
        ? Tr("Settings_AddinNone")
        : Tr("Settings_InstalledFmt", BundleStaged, BundleConfig, BundleFileCount);

    [ObservableProperty] private string _title = "Settings";
    [ObservableProperty] private string _payloadDir = "";
    [ObservableProperty] private bool _bundleFound;
    [ObservableProperty] private string _bundleStaged = "";
    [ObservableProperty] private string _bundleConfig = "";
    [ObservableProperty] private string _bundleRelease = "";
    [ObservableProperty] private bool _bundleNative;
    [ObservableProperty] private int _bundleFileCount;
    public AboutInfo About { get; } = AboutInfo.FromAssembly(typeof(SettingsViewModel).Assembly,
        AppContext.BaseDirectory, Path.GetDirectoryName(TeamStore.DefaultPath) ?? "",
        UiLocaleStore.UserDataDir(), DesktopPaths.LogDir);
    [ObservableProperty] private string _aboutStatus = "";

    /// <summary>The section on, by stable id rather than an index.</summary>
    private string _section = SecGeneral;

    [ObservableProperty] private string _logSummary = "";
    [ObservableProperty] private string _verifyText = "";
    private readonly WerBackupRow _wer = new(null);
    /// <summary>Windows Error Reporting backup row: shown only when there's something to offer, with an inline error on a failed registry write.</summary>
    [ObservableProperty] private WerRowState _werState;
    /// <summary>
    /// The row hides only in the already-on-or-no-permission state. The on and off buttons show for
    /// disjoint sets of states.
    /// </summary>
    public bool WerRowVisible => WerState != WerRowState.Hidden;
    public bool WerOffVisible => WerState is WerRowState.On or WerRowState.Declined;
    public bool WerOnVisible => WerState == WerRowState.Off;
    public string WerStatus
    {
        get
        {
            if (WerState == WerRowState.Off) return Tr(_wer.Failed ? "Settings_WerOffFailed" : "Settings_WerOn");
            if (WerState == WerRowState.Declined) return Tr("Settings_WerDeclined");
            return "";
        }
    }

    partial void OnWerStateChanged(WerRowState value)
    {
        OnPropertyChanged(nameof(WerRowVisible));
        OnPropertyChanged(nameof(WerOffVisible));
        OnPropertyChanged(nameof(WerOnVisible));
        OnPropertyChanged(nameof(WerStatus));
    }

    private void RefreshWer()
    {
        try
        {
            // The current crash-dump setting is passed in, so the row reflects it.
            WerState = _wer.Refresh(App.SaveCrashDumps);
            OnPropertyChanged(nameof(WerStatus));
        }
        catch { }      // registry access can be denied — never take the page down with it
    }
    [RelayCommand]
    private async Task WerTurnOnAsync()
    {
        // The registry write runs on a pool thread, and the new state is applied back on the
        // awaiting context.
        WerState = await Task.Run(() => _wer.TurnOn(App.SaveCrashDumps));
        OnPropertyChanged(nameof(WerStatus));
    }
    [RelayCommand]
    private async Task WerTurnOffAsync()
    {
        WerState = await Task.Run(() => _wer.TurnOff(App.SaveCrashDumps));
        OnPropertyChanged(nameof(WerStatus));
    }
    [ObservableProperty] private string _linkDetails = "";
    [ObservableProperty] private string _dataStatus = "";
    [ObservableProperty] private string _automationStatus = "";

    /// <summary>Settings autosaves once per change; an unchanged value writes nothing.</summary>
    public int SelectedKeepLogsIndex
    {
        get
        {
            var i = Array.IndexOf(AppSettings.KeepLogsChoices, App.KeepLogsDays);
            return i >= 0 ? i : 1;
        }
        set
        {
            if (value < 0 || value >= AppSettings.KeepLogsChoices.Length) return;
            if (AppSettings.KeepLogsChoices[value] == App.KeepLogsDays) return;
            App.KeepLogsDays = AppSettings.KeepLogsChoices[value];
            SaveApp();
            // Thinning now frees disk space rather than waiting for the next start.
            LogRetention.Prune(LogRetention.LogDirs(), App.KeepLogsDays, DateTime.UtcNow);
            RefreshLogSummary();
            OnPropertyChanged(nameof(SelectedKeepLogsIndex));
        }
    }

    public string[] KeepLogsOptions => AppSettings.KeepLogsChoices
        .Select(d => Tr("Settings_KeepDaysFmt", d)).ToArray();

    public string[] LogDetailOptions => new[] { Tr("Settings_LogNormal"), Tr("Settings_LogDetailed") };

    public int SelectedLogDetailIndex
    {
        // Any stored value other than "detailed" reads as normal.
        get => App.LogDetail == "detailed" ? 1 : 0;
        set
        {
            // Any index other than 1 selects normal.
            var detail = value == 1 ? "detailed" : "normal";
            if (App.LogDetail == detail) return;
            App.LogDetail = detail;
            SaveApp();
            // The running logger switches detail immediately, with no restart.
            DesktopLog.Default.Detailed = App.IsDetailedLog;
            OnPropertyChanged(nameof(SelectedLogDetailIndex));
        }
    }

    public bool SendDiagnostics
    {
        get => App.SendDiagnostics;
        set
        {
            if (App.SendDiagnostics == value) return;
            App.SendDiagnostics = value;
            SaveApp();
            OnPropertyChanged(nameof(SendDiagnostics));
        }
    }

    public bool SaveCrashDumps
    {
        get => App.SaveCrashDumps;
        set
        {
            if (App.SaveCrashDumps == value) return;
            App.SaveCrashDumps = value;
            SaveApp();
            OnPropertyChanged(nameof(SaveCrashDumps));
            RefreshWer();
        }
    }

    public bool AllowAutomationTools
    {
        get => AutomationToolsSetting.IsOn(UiLocaleStore.UserDataDir());
        set
        {
            // The getter reads the file each time, so the comparison is against what is on disk.
            if (AllowAutomationTools == value) return;
            try
            {
                AutomationToolsSetting.Write(UiLocaleStore.UserDataDir(), value);
                AutomationStatus = "";
            }
            catch (Exception ex)
            {
                // On a failed write the change notice is still raised below, and the toggle
                // rereads the file and springs back.
                AutomationStatus = Tr("Settings_AutomationToolsSaveFailedFmt", ex.Message);
            }
            OnPropertyChanged(nameof(AllowAutomationTools));
        }
    }

    public bool AutomationServerEnabled
    {
        get => App.AutomationServerEnabled;
        set
        {
            if (App.AutomationServerEnabled == value) return;
            App.AutomationServerEnabled = value;
            SaveApp();
            // The host is re-applied from the settings just saved. A failure is logged, and the
            // toggle keeps the saved value.
            try { _mcpHost.ApplyFromSettings(); }
            catch (Exception ex) { GameInstanceService.Log($"Settings: MCP host apply failed: {ex.Message}"); }
            OnPropertyChanged(nameof(AutomationServerEnabled));
        }
    }

    public string ReportAddress
    {
        get => App.ReportUrl;
        set
        {
            // Null becomes empty and the value is trimmed before comparing, so whitespace-only
            // edits write nothing.
            var url = (value ?? "").Trim();
            if (url == App.ReportUrl) return;
            App.ReportUrl = url;
            SaveApp();
            OnPropertyChanged(nameof(ReportAddress));
        }
    }

    public string RelayAddress
    {
        get => _remoteSettings.RelayUrl;
        set
        {
            var url = (value ?? "").Trim();
            if (url == _remoteSettings.RelayUrl) return;
            _remoteSettings.RelayUrl = url;
            _remoteStore.Save(_remoteSettings);
            // The cached probe is dropped, so the next test builds a fresh one after the address
            // changes.
            _probe = null;
            OnPropertyChanged(nameof(RelayAddress));
        }
    }

    [RelayCommand]
    private async Task TestConnectionAsync()
    {
        if (string.IsNullOrWhiteSpace(_remoteSettings.RelayUrl))
        {
            LinkDetails = Tr("Settings_LinkNoServer");
            return;
        }
        LinkDetails = Tr("Settings_LinkTesting");
        try
        {
            // The probe reads the URL through a delegate, so it always uses the current address.
            _probe ??= new RelayReachability(() => _remoteSettings.RelayUrl, null);
            var sw = Stopwatch.StartNew();
            // Elapsed time covers the whole probe call, and it is shown only when the relay
            // answered.
            var (configured, reachable) = await _probe.ProbeOnceAsync(CancellationToken.None);
            LinkDetails = !configured ? Tr("Settings_LinkNoServer")
                : reachable ? Tr("Settings_LinkOkFmt", sw.ElapsedMilliseconds)
                : Tr("Settings_LinkDown");
        }
        catch (Exception ex)
        {
            LinkDetails = Tr("Settings_LinkDown");
            GameInstanceService.Log($"Settings: link test failed: {ex.Message}");
        }
    }

    [RelayCommand]
    private void ExportSettings()
    {
        try
        {
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                "GarteTro-settings-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".zip");
            var count = SettingsArchive.Export(About.DataDirectory, path);
            DataStatus = Tr("Settings_ExportedFmt", count, path);
        }
        catch (Exception ex)
        {
            DataStatus = Tr("Settings_ExportFailedFmt", ex.Message);
        }
    }

    [RelayCommand]
    private async Task ImportSettingsAsync()
    {
        try
        {
            var pick = await FilePicker.Default.PickAsync(new PickOptions
            {
                PickerTitle = Tr("Settings_ImportPick"),
                FileTypes = new FilePickerFileType(new Dictionary<DevicePlatform, IEnumerable<string>>
                {
                    [DevicePlatform.WinUI] = new[] { ".zip" }
                })
            });
            // A cancelled picker returns null, and nothing is asked or imported.
            if (pick == null) return;
            if (!await _dialogs.ConfirmAsync(Tr("Settings_ImportTitleQ"), Tr("Settings_ImportConfirm"),
                    Tr("Settings_ImportAccept"), Tr("Settings_Cancel"), ConfirmKind.FarReaching))
                return;
            // The archive is imported only after the user confirms the destructive step.
            var files = new HashSet<string>();
            var result = SettingsArchive.Import(pick.FullPath, About.DataDirectory, DateTime.UtcNow, files);
            // Each store whose file was imported takes its contents; the others keep what they hold.
            foreach (var (path, load) in _stores)
                if (files.Contains(Path.GetFullPath(path))) load();
            RefreshShown();
            // The shared settings are re-read from the imported files and re-announced, as Reset
            // does with its defaults, so the page shows them and a later change saves them.
            App.CopyFrom(_appStore.Load());
            ApplyWait();
            DesktopLog.Default.Detailed = App.IsDetailedLog;
            _feedUrlSave.Cancel();
            Updates.Settings.CopyFrom(new UpdateSettingsStore().Load());
            Updates.SaveSettings();
            _feedUrlDraft = Updates.Settings.FeedUrl;
            _mcpHost.ApplyFromSettings();
            AnnounceValues();
            DataStatus = Tr("Settings_ImportedFmt", result.Written, result.Skipped);
        }
        catch (Exception ex)
        {
            DataStatus = Tr("Settings_ImportFailedFmt", ex.Message);
        }
    }

    public string[] ChannelOptions => new[] { Tr("Settings_ChannelStable"), Tr("Settings_ChannelBeta") };

    public int SelectedChannelIndex
    {
        get => Updates.Settings.IsBeta ? 1 : 0;
        set
        {
            var channel = value == 1 ? "beta" : "stable";
            // The setter compares against the effective channel, so picking the channel already in
            // force does nothing.
            if (Updates.Settings.EffectiveChannel() == channel) return;
            // The switch is not awaited. The combo's change notice is raised before the switch
            // finishes.
            _ = Updates.SwitchChannelAsync(channel);
            OnPropertyChanged(nameof(SelectedChannelIndex));
        }
    }

    [RelayCommand]
    private async Task ResetSettingsAsync()
    {
        if (!await _dialogs.ConfirmAsync(Tr("Settings_ResetTitleQ"), Tr("Settings_ResetConfirm"),
                Tr("Settings_ResetAccept"), Tr("Settings_Cancel"), ConfirmKind.FarReaching))
            return;
        App.ResetToDefaults();
        // Start-up registration is removed in the registry itself, and the stored flag is then
        // forced to match.
        _startup.Set(false, null);
        App.StartWithWindows = false;
        SaveApp();
        ApplyWait();
        DesktopLog.Default.Detailed = App.IsDetailedLog;
        // Any pending debounced feed-URL save is cancelled before the reset, so it cannot write
        // the old draft over the defaults.
        _feedUrlSave.Cancel();
        Updates.Settings.ResetToDefaults();
        Updates.SaveSettings();
        // The draft is set through the field, which would otherwise skip scheduling a save. Its
        // change notice is raised with the others below.
        _feedUrlDraft = Updates.Settings.FeedUrl;
        // This goes through the property setter, so the on-disk file is written and any failure
        // shows in AutomationStatus.
        AllowAutomationTools = false;
        try { _mcpHost.ApplyFromSettings(); }
        catch (Exception ex) { GameInstanceService.Log($"Settings: MCP host apply failed: {ex.Message}"); }
        _remoteSettings.RelayUrl = "";
        _remoteStore.Save(_remoteSettings);
        _probe = null;
        AnnounceValues();
        DataStatus = Tr("Settings_ResetDone");
    }

    /// <summary>Every reset or imported value is re-announced, so each bound control rereads it.</summary>
    private void AnnounceValues()
    {
        foreach (var p in new[]
                 {
                     nameof(SelectedWaitIndex), nameof(CloseClientsOnExit), nameof(CloseToTray), nameof(StartWithWindows),
                     nameof(SelectedKeepLogsIndex), nameof(SelectedLogDetailIndex), nameof(SendDiagnostics),
                     nameof(SaveCrashDumps), nameof(AutomationServerEnabled), nameof(ReportAddress),
                     nameof(SelectedChannelIndex), nameof(UpdateEnabled), nameof(UpdateAllowPrerelease),
                     nameof(UpdateFeedUrl), nameof(RelayAddress)
                 })
            OnPropertyChanged(p);
    }

    [RelayCommand]
    private async Task ForgetTrustedAsync()
    {
        if (!await _dialogs.ConfirmAsync(Tr("Settings_ForgetTitleQ"), Tr("Settings_ForgetConfirm"),
                Tr("Settings_ForgetAccept"), Tr("Settings_Cancel"), ConfirmKind.FarReaching))
            return;
        // The count is read before clearing, so the status can report how many entries were
        // forgotten.
        var count = _remoteSettings.Trusted.Count;
        // The trust store is taken from the app's service container when registered. Otherwise the
        // list is cleared and saved here.
        var store = Microsoft.Maui.IPlatformApplication.Current?.Services.GetService<RemoteTrustStore>();
        if (store != null)
        {
            store.ForgetAll();
        }
        else
        {
            _remoteSettings.Trusted.Clear();
            _remoteStore.Save(_remoteSettings);
        }
        DataStatus = Tr("Settings_ForgetDoneFmt", count);
    }
}
