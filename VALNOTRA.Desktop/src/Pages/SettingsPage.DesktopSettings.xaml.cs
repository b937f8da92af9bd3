/*
 * Code-behind for the settings page. The constructor localizes every label, selects the language
 * matching the current culture and subscribes to lock-value changes; the handlers are detached on
 * Unloaded. The first appearance (page or tab) loads the desktop control state, then loads
 * settings from disk and applies lock-derived values before user values. Pin, candidate and
 * stream-gate lists are rebuilt from that state. Pin edits go through the shared _settings
 * instance and are persisted, while stream-gate edits go straight to DesktopSettingsService.
 */
using System.Globalization;
using VALNOTRA.Desktop.Core;
using VALNOTRA.Desktop.Services;
using VALNOTRA.Desktop.ViewModels;

namespace VALNOTRA.Desktop.Pages;

public partial class SettingsPage : ContentPage, ITabPage {
    /// <summary>
    /// Shared settings instance read by the pin and candidate lists and by PersistPinApp; replaced
    /// by ApplySettings and by every lock-change reload.
    /// </summary>
    private DesktopAppSettings? _settings;
    /// <summary>
    /// Set once a load has started; it also decides whether ApplyLockedSwitchState may touch the
    /// switches.
    /// </summary>
    private bool _loaded;

    // Pin row layout: title, hint and a pin check box bound two-way to IsPinned.
    private static readonly DataTemplate PinRowTemplate = new(() => {
        var title = new Label();
        title.SetBinding(Label.TextProperty, static (PinRow r) => r.Label);
        var hint = new Label();
        hint.SetBinding(Label.TextProperty, static (PinRow r) => r.Hint);
        var pin = new CheckBox();
        // The check box has no text of its own, so the row label is reused as its accessibility
        // description.
        pin.SetBinding(SemanticProperties.DescriptionProperty, static (PinRow r) => r.Label);
        // Two-way, so toggling the box writes back into the row's IsPinned.
        pin.SetBinding(CheckBox.IsCheckedProperty, static (PinRow r) => r.IsPinned, BindingMode.TwoWay);
        return new HorizontalStackLayout {
            Children = { pin, new VerticalStackLayout { Children = { title, hint } } },
        };
    });

    public SettingsPage() {
        InitializeComponent();
        BarHost.Add(new PageHeaderBar("settings", MarkdownPage.GetSurfaceToken("settings")));

        // Group titles
        BarApp.SetText(Loc.Instance.Get("GroupApp"));
        BarExec.SetText(Loc.Instance.Get("GroupExec"));
        BarScreen.SetText(Loc.Instance.Get("GroupScreen"));
        BarInput.SetText(Loc.Instance.Get("GroupInput"));
        BarAi.SetText(Loc.Instance.Get("GroupAi"));
        BarMisc.SetText(Loc.Instance.Get("GroupMisc"));

        // Item labels
        LblLanguage.SetText(Loc.Instance.Get("SettingsLanguage"));
        LblControl.SetText(Loc.Instance.Get("SettingsControlToggle"));
        LblStreamGate.SetText(Loc.Instance.Get("SettingsStreamGateWarning"));
        LblShowGuide.SetText(Loc.Instance.Get("SettingsShowGuideOnStart"));
        LblUiHost.SetText(Loc.Instance.Get("SettingsBrowserControlTitle"));
        LblUiHostRestart.SetText(Loc.Instance.Get("SettingsBrowserControlRestart"));
        LblSsePort.SetText(Loc.Instance.Get("SettingsSsePortTitle"));
        LblSsePortRestart.SetText(Loc.Instance.Get("SettingsSsePortRestart"));
        LblSsePortOpenBrowser.SetText(Loc.Instance.Get("SettingsSsePortOpenBrowserTitle"));
        LblGuideSectionTitle.SetText(Loc.Instance.Get("SettingsAppPinTitle"));
        LblGuideSectionDescription.SetText(Loc.Instance.Get("SettingsAppPinDescription"));
        LblPinnedApps.SetText(Loc.Instance.Get("SettingsGroupPinned"));
        LblCatalog.SetText(Loc.Instance.Get("SettingsGroupCatalog"));
        BtnStreamGateAdd.Text = Loc.Instance.Get("SettingsStreamGateAdd");
        LblStreamGateAppName.Text = Loc.Instance.Get("SettingsAppPinTitle");
        LblStreamGateAppTip.Text = Loc.Instance.Get("SettingsStreamGateAppTip");

        // Each item Tag is parsed as a culture name; tags that fail to parse are skipped, and the
        // first item whose culture name equals the current one is selected.
        foreach (var p in LanguagePicker.Items) {
            if (CultureInfo.TryCreate(p.Tag, out var c) && c.Name == Loc.Instance.CurrentCulture.Name) {
                LanguagePicker.SelectedItem = p;
                break;
            }
        }
        // Attached only after the initial selection, so setting SelectedItem above does not fire
        // the change handler.
        LanguagePicker.SelectedIndexChanged += OnLanguagePickerChanged;

        // 当锁定值因任何原因改变时，重读磁盘并刷新开关。
        // 这覆盖了这些场景：
        //   - 用户在 DesktopLockSettingsPage 点击了"保存并功能生效"
        //   - 用户点击了「应用」同步写 UAC 锁
        //   - 第三方工具或脚本修改了 .lock / log-level.lock
        // 避免了之前的 bug：UAC 锁状态只在首次加载时注入磁盘，
        // 从未反映到开关上，导致用户再次进入此页面看到的开关状态
        // 与实际生效状态不一致。
        DesktopLockState.OnLockValuesChanged += OnLockValuesChanged;
        // DesktopLockState's event is static and would keep this page reachable, so both handlers
        // are removed when the page unloads.
        Unloaded += (_, _) => {
            LanguagePicker.SelectedIndexChanged -= OnLanguagePickerChanged;
            DesktopLockState.OnLockValuesChanged -= OnLockValuesChanged;
        };
    }

    /// <summary>
    /// DesktopLockState 的锁值已改变（锁状态改变、UAC 值修改等）的回调。
    /// 在后台线程上：读取磁盘中的设置并在 MAUI UI 线程上刷新开关。
    /// </summary>
    private void OnLockValuesChanged(object? sender, EventArgs e) {
        // Disk reads run on the thread pool; only the switch updates and the _settings swap are
        // marshaled back to the UI thread.
        _ = Task.Run(() => {
            var settings = DesktopSettingsService.Load();
            MainThread.BeginInvokeOnMainThread(() => {
                ApplyLockedSwitchState(settings);
                // 将最新的锁值同步到内存中的 _settings 实例，
                // 确保用户在此期间更改其他参数时仍能使用最新值保存。
                _settings = settings;
            });
        });
    }

    /// <summary>
    /// Shares OnAppearingCoreAsync and its _loaded guard with OnAppearing, so whichever runs first
    /// does the load.
    /// </summary>
    public Task OnTabShownAsync() => OnAppearingCoreAsync();

    protected override async void OnAppearing() {
        base.OnAppearing();
        await OnAppearingCoreAsync();
    }

    private async Task OnAppearingCoreAsync() {
        // _loaded is set before any await, so OnAppearing and OnTabShownAsync racing each other
        // load only once; if the control state is null the flag is cleared so a later appearance retries.
        if (_loaded) return;
        _loaded = true;
        var control = await Endpoint.GetDesktopControlStateAsync();
        if (control == null) { _loaded = false; return; }
        await MainThread.InvokeOnMainThreadAsync(() => {
            ApplyControlState(control);
            // The control-on button is hidden when desktop control is already possible and shown
            // otherwise.
            BtnControlOn.Visibility = CanDesktopControl() ? Visibility.Hidden : Visibility.Visible;
        });
        // Settings are read only after a non-null control state, so a failed control fetch also
        // skips the settings load until the next appearance.
        var settings = await DesktopSettingsService.LoadAsync();
        await MainThread.InvokeOnMainThreadAsync(() => {
            // 首先根据磁盘中的锁状态注入锁定的 UI 状态，
            // ApplySettings 会保存用户可调节的部分。如果顺序相反，
            // settings.HostBrowser 的值可能会覆盖此处设置的 SwUiHost.IsOn。
            ApplyLockedSwitchState(settings);
            // ApplySettings then sets SwUiHost from settings.HostBrowser, which
            // ApplyLockedSwitchState has already overwritten, so both writes agree.
            ApplySettings(settings);
        });
    }

    /// <summary>
    /// 根据磁盘中的锁状态将受控状态注入 UI 开关。
    ///
    /// 在"加载初始化"和"锁重读"两条路径上重复使用的原因：
    ///   - LoadAsync 首先将 UI 从磁盘注入，然后使用 settings 覆盖
    ///   - ApplySettings 通常不会触及锁定的开关，
    ///     但仍然需要先注入，以确保 UI 和 settings 之间保持一致
    /// 放在 MainThread.InvokeOnMainThreadAsync / BeginInvokeOnMainThread 中执行。
    /// </summary>
    private void ApplyLockedSwitchState(DesktopAppSettings settings) {
        // Each locked value is also written into settings, so a later save stores the enforced
        // value rather than the user's old one.
        bool stopperLocked = DesktopLockState.HostBrowserStopperLocked;
        // A locked stopper with no stored value falls back to Title; an unlocked stopper keeps the
        // saved host choice.
        DesktopUiHost stopperValue = stopperLocked
            ? (DesktopLockState.HostBrowserStopperValue ?? DesktopUiHost.Title)
            : settings.HostBrowser;
        settings.HostBrowser = stopperValue;
        // Example: locked with no stored value gives Title, so the switch shows off; unlocked with
        // a saved Browser gives on.
        if (_loaded) SwUiHost.IsOn = stopperValue == DesktopUiHost.Browser;

        // 验证域名门禁开关
        bool dom = DesktopLockState.VerificationDomainFlagLocked;
        // A locked flag counts as on only when its value is exactly true; a null value reads as
        // off. An unlocked flag keeps the saved value.
        bool domValue = dom ? DesktopLockState.VerificationDomainFlagValue == true : settings.EnableVerificationDomain;
        settings.EnableVerificationDomain = domValue;
        // Before a load has started, only HostBrowser and EnableVerificationDomain are written;
        // the switches, the test-flag and game-gate values, and the lock labels below are left
        // untouched.
        if (!_loaded) return;
        SwVerificationDomain.IsOn = domValue;

        // 版本验证开关
        bool tf = DesktopLockState.TestFlagFlagLocked;
        bool tfValue = tf ? DesktopLockState.TestFlagFlagValue == true : settings.EnableTestFlagCheck;
        settings.EnableTestFlagCheck = tfValue;
        SwTestFlagCheck.IsOn = tfValue;

        // 游戏门禁开关
        settings.EnableGameGate = DesktopLockState.GameGateFlagLocked && DesktopLockState.GameGateFlagValue == true;

        // 显示锁定状态
        LblUiHostLocked?.SetIsVisible(stopperLocked);
        // When locked, the hint shows the locked value through ToChinese (empty when there is no
        // value); when unlocked, the hint is cleared.
        LblUiHostLockedHint.SetText(stopperLocked
            ? Loc.Instance.Get("SettingsBrowserControlLockHint", DesktopLockState.HostBrowserStopperValue?.ToChinese() ?? "")
            : "");
    }

    /// <summary>
    /// Precondition for the rebuild calls: _settings must be set first, because
    /// RebuildCandidateRows throws when it is null.
    /// </summary>
    private void ApplySettings(DesktopAppSettings settings) {
        _settings = settings;
        SwUiHost.IsOn = settings.HostBrowser == DesktopUiHost.Browser;
        SSsePort.Value = settings.BrowserPort;
        SwSsePortOpenBrowser.IsOn = settings.BrowserOpenOnStart;
        SwGuideOnStart.IsOn = settings.ShowGuideOnStart;
        SwExecAllowlist.IsOn = settings.EnableExecAllowlist;
        SwExecBlocklist.IsOn = settings.EnableExecBlocklist;
        SwVerificationDomain.IsOn = settings.EnableVerificationDomain;
        SwTestFlagCheck.IsOn = settings.EnableTestFlagCheck;
        DevModeHost.SetSettings(settings);
        RebuildPinRows();
        RebuildCandidateRows();
        RebuildStreamGateRows();
        // Runs last so it sees every switch value set above.
        ApplyDependencyState();
    }

    private void RebuildPinRows() {
        var labels = Loc.Instance;
        var rows = new List<PinRow>();
        // With no settings yet, an empty PinAppSettings is used so the three value rows still
        // render.
        var pin = _settings?.PinApp ?? new PinAppSettings();
        AddPinRow(pin.Guide, labels.Get("SettingsAppPinOptionGuide"));
        AddPinRow(pin.Cap, labels.Get("SettingsAppPinOptionCap"));
        AddPinRow(pin.Fuse, labels.Get("SettingsAppPinOptionFuse"));

        // 文档 SPEC：非六个预设 ⇒ 错误 + 没有图钉行
        string? err = pin.Validate();
        // Validate returns a localization key on failure; the key's text is shown and the list is
        // emptied.
        if (err != null) {
            LblAppError.Text = labels.Get(err);
            LblAppError.Visibility = Visibility.Visible;
            PinRows.SetItems(Array.Empty<PinRow>());
            return;
        }
        LblAppError.Text = "";
        LblAppError.Visibility = Visibility.Collapsed;

        // 六个预设：每个获得一行（识别和预激活）
        foreach (var id in AppPinDefaults.CanonicalOrder) {
            // Maps a canonical id to the Guide, Cap or Fuse default when it equals that stored pin
            // value, ignoring case; otherwise the id is kept as is.
            var n = string.Equals(id, pin.Guide, StringComparison.OrdinalIgnoreCase) ? AppPinDefaults.Guide :
                    string.Equals(id, pin.Cap, StringComparison.OrdinalIgnoreCase) ? AppPinDefaults.Cap :
                    string.Equals(id, pin.Fuse, StringComparison.OrdinalIgnoreCase) ? AppPinDefaults.Fuse :
                    id;
            bool matches = string.Equals(n, AppPinDefaults.Guide, StringComparison.OrdinalIgnoreCase)
                || string.Equals(n, AppPinDefaults.Cap, StringComparison.OrdinalIgnoreCase)
                || string.Equals(n, AppPinDefaults.Fuse, StringComparison.OrdinalIgnoreCase);
            // Any name that is not Guide or Cap falls back to the Fuse hint key; matches decides
            // whether that hint is shown.
            var hintKey = string.Equals(n, AppPinDefaults.Guide, StringComparison.OrdinalIgnoreCase) ? "SettingsAppPinGuideHint" :
                          string.Equals(n, AppPinDefaults.Cap, StringComparison.OrdinalIgnoreCase) ? "SettingsAppPinCapHint" :
                          "SettingsAppPinFuseHint";
            AddPinRow(n, labels.Get(hintKey), nameField: true, hintVisible: matches);
        }
        // Local function so every row's callback captures the same rows list being built in this
        // call.
        void AddPinRow(string value, string hint, bool nameField = false, bool hintVisible = false) {
            rows.Add(new PinRow(value, hint, nameField, hintVisible) {
                OnPinChanged = changed => {
                    // Keeps the changed row as the only pinned one by clearing IsPinned on every
                    // other pinned row, then rebuilds both lists and saves.
                    for (int i = rows.Count - 1; i >= 0; i--)
                        if (rows[i].IsPinned && !ReferenceEquals(rows[i], changed))
                            rows[i].IsPinned = false;
                    RebuildPinRows();
                    RebuildCandidateRows();
                    PersistPinApp();
                },
            });
        }
        PinRows.SetItems(rows);

        var cur = _settings?.PinApp;
        if (cur != null)
            PinRows.SetItems(rows);
    }

    private void RebuildCandidateRows() {
        // Throws when _settings is null, so this runs only after ApplySettings or from callbacks
        // created after it.
        var selected = (_settings?.PinApp.PinnedNames() ?? throw new InvalidOperationException()).ToArray();
        // The dev-mode expansion state is captured before the list is rebuilt and reapplied at the
        // end.
        bool showDevMode = DevRoot.AnyExpanded();
        DevRoot.ExpandIf(CandidateList.Container.Children.Count == 0 && showDevMode);
        if (CandidateList.Container.Children.Count == 0)
            DevRoot.ExpandIf(showDevMode);
        var rows = new List<PinCandidateRow>();
        // The candidate list is always the three defaults, in the order Guide, Cap, Fuse.
        AddCandidate(AppPinDefaults.Guide);
        AddCandidate(AppPinDefaults.Cap);
        AddCandidate(AppPinDefaults.Fuse);
        PinCandidateList.SetItems(rows);
        void AddCandidate(string value) {
            rows.Add(new PinCandidateRow(value) {
                OnAddPin = name => {
                    var s = _settings?.PinApp ?? throw new InvalidOperationException();
                    // PinApp is reassigned only when TryAdd returns non-null; the lists are
                    // rebuilt and saved either way.
                    if (s.TryAdd(name) is not null && _settings != null) _settings.PinApp = s;
                    RebuildPinRows();
                    RebuildCandidateRows();
                    PersistPinApp();
                },
                OnRemovePin = name => {
                    var s = _settings?.PinApp ?? throw new InvalidOperationException();
                    // Same flow as adding: reassignment depends on TryRemove's result, and the
                    // rebuild and save always run.
                    if (s.TryRemove(name) is not null && _settings != null) _settings.PinApp = s;
                    RebuildPinRows();
                    RebuildCandidateRows();
                    PersistPinApp();
                },
            });
        }
        PinCandidateList.SetItems(rows);
        DevRoot.ExpandIf(showDevMode);
    }

    /// <summary>
    /// Does nothing before settings are loaded.
    /// </summary>
    private void PersistPinApp() {
        if (_settings is null) return;
        // A local copy lets the deferred save keep the instance current at this call, even if a
        // lock-change reload later replaces _settings.
        var settings = _settings;
        // Saving is handed to PageHost.Persist with this page; the notification follows
        // immediately after.
        PageHost.Persist(() => DesktopSettingsService.Save(settings), this);
        SWindow.Notify("reset");
    }

    // ── 流门禁列表 ──

    private void RebuildStreamGateRows() {
        var rows = new List<StreamGateRow>();
        // Reads the list from the service rather than from _settings, so lock-change reloads do
        // not affect it.
        foreach (var app in DesktopSettingsService.StreamGateApps()) {
            var v = app; // 闭包捕获
            rows.Add(new StreamGateRow(v) {
                OnDelete = self => {
                    // The list is rebuilt only when the service reports a removal.
                    if (DesktopSettingsService.RemoveStreamGateApp(self.Value))
                        RebuildStreamGateRows();
                },
            });
        }
        StreamGateRows.SetItems(rows);
    }

    private void OnStreamGateAdd(object? _, EventArgs __) {
        // A null entry is treated as empty, and surrounding whitespace is trimmed.
        var name = (EntryStreamGateAppName.Text ?? "").Trim();
        if (name.Length == 0) return;
        // If the service rejects the name, the entry text and error label are left as they are.
        if (!DesktopSettingsService.AddStreamGateApp(name)) return;
        EntryStreamGateAppName.Text = ""; LblStreamGateAppError.Text = "";
        RebuildStreamGateRows();
    }

    private void OnPtyFrameRateInput(object? sender, EventArgs? _) {
        if (sender is Entry { Text: string t }) {
            // ClampInt receives the typed text along with 1, 120 and 10; a non-Entry sender or
            // null text does nothing.
            int n = SettingsEditor.ClampInt(t, 1, 120, 10);
            // Formatted with the invariant culture, so the echoed number has no culture-specific
            // digits or separators.
            PtyFrameRateClamp.Text = n.ToString(CultureInfo.InvariantCulture);
        }
    }
}
