using System.Collections.ObjectModel;
using VALNOTRA.RemoteLink.Protocol;

namespace VALNOTRA.Desktop.ViewModels;

/// <summary>
/// What the connect card and the active banner show.
/// </summary>
public sealed class RemoteLinkViewModel : Mvvm.ObservableBase
{
    readonly RemoteLink.RemoteLinkService _service;
    readonly RemoteLink.RemoteLinkController _controller;
    readonly RemoteLink.RemoteLinkSettingsStore _store;
    readonly RemoteLink.RemoteLinkSettings _settings;
    readonly Services.IUiDispatcher _ui;
    readonly Func<string, string> _text;
    /// <summary>The culture country names are shown in, wherever <see cref="_text"/>'s culture is
    /// not the one the UI runs in. Null falls back to the current culture.</summary>
    readonly Func<System.Globalization.CultureInfo?>? _culture;
    readonly Func<string, Task>? _navigate;
    readonly Action<string>? _copy;
    readonly Func<DateTime> _now;

    public RemoteLink.CodeEntryModel Entry { get; } = new();

    /// <summary>The text the Copy command shows once the code is on the clipboard.</summary>
    public string CopiedText { get; private set; } = "";

    readonly RemoteLink.RemoteTrustStore? _trust;
    readonly Dialogs.IDialogService? _dialogs;
    System.Threading.Timer? _tick;

    public RemoteLinkViewModel(RemoteLink.RemoteLinkService service,
        RemoteLink.RemoteLinkController controller,
        RemoteLink.RemoteLinkSettingsStore store, RemoteLink.RemoteLinkSettings settings,
        Services.IUiDispatcher? ui = null,
        Func<string, string>? text = null,
        Func<string, Task>? navigate = null,
        Action<string>? copyToClipboard = null,
        Func<DateTime>? utcNow = null,
        RemoteLink.RemoteTrustStore? trust = null,
        Dialogs.IDialogService? dialogs = null,
        Func<System.Globalization.CultureInfo?>? culture = null)
    {
        _culture = culture;
        _trust = trust;
        _dialogs = dialogs;
        _service = service;
        _controller = controller;
        _store = store;
        _settings = settings;
        _ui = ui ?? Services.InlineUiDispatcher.Instance;
        _text = text!;
        _navigate = navigate;
        _copy = copyToClipboard;
        _now = utcNow ?? (static () => DateTime.UtcNow);

        // Changed is raised from socket threads; OnChanged marshals to the UI thread.
        _service.Changed += OnChanged;
        _controller.Changed += OnChanged;
        // With no handler set, a request to connect is refused rather than left unanswered.
        _service.AskApproval = (who, ct) => ApprovalHandler?.Invoke(who, ct) ?? Task.FromResult(false);

        ShowCodeCmd     = new(ShowCodeAsync, () => CanShowCode);
        CopyCmd         = new(() => { if (_service.Code is not null) { _copy?.Invoke(_service.Code); CopiedText = T("RemoteLink_Copied", "Copied"); Raise(nameof(CopiedText)); } });
        ConnectCmd      = new(ConnectAsync, () => CanConnect);
        DisconnectCmd   = new(DisconnectAllAsync);
        // HasCode is raised directly, so the code face closes without waiting for a Changed event.
        CancelCodeCmd   = new(async () => { await _service.DisconnectAsync("cancelled"); Raise(nameof(HasCode)); });
        OpenSettingsCmd = new(async () => { if (_navigate is not null) await _navigate("RemoteLink"); });

        // Clears the entry so a second code can be typed without
        // backspacing through the first.
        // The error is cleared too: an error belongs to an attempt, not to the form.
        NewConnectionCmd = new(() =>
        {
            Entry.Reset();
            LastError = "";
            RaisePopup?.Invoke();
        });

        // Raised rather than navigated: the host window owns the Log view.
        OpenLogCmd = new(() => OpenLog?.Invoke());

        // Get the other computer's diagnostic bundle. Ask runs over the connected link and
        // is disabled outside one; Open shows the folder once a bundle has been received.
        AskBundleCmd = new(async () => { await _controller.RequestBundleAsync(); RaiseBundle(); },
                           () => CanAskBundle);
        OpenBundleFolderCmd = new(() =>
        {
            var path = _controller.Bundle.SavedPath;
            // An empty SavedPath opens nothing.
            if (path.Length > 0) OpenFolder?.Invoke(Path.GetDirectoryName(path)!);
        }, () => BundleReceived);

        ForgetAllCmd = new(() => _trust?.ForgetAll(), () => HasTrusted);
        // Trust changes may arrive off the UI thread, so the rebuild of the rows is posted.
        if (_trust is not null) _trust.Changed += () => _ui.Post(RefreshTrusted);
        // ForgetAllCmd already exists at this point, so the first fill also refreshes its enabled
        // state.
        RefreshTrusted();

        // CanConnect depends on Entry.IsComplete, so every edit re-evaluates the Connect button.
        Entry.Changed += () =>
        {
            ConnectCmd.RaiseCanExecuteChanged();
            Raise(nameof(CanConnect));
            Raise(nameof(EntryText));
        };
    }

    string T(string key, string english, params object[] args) => Localization.LocFormat.Text(_text, key, english, args);

    /// <summary>Ask the user whether to allow the other computer.</summary>
    public Func<RemoteLink.RemoteAskInfo, CancellationToken, Task<bool>>? ApprovalHandler { get; set; }

    /// <summary>Raised by the new-connection command once the entry is cleared.</summary>
    public Action? RaisePopup { get; set; }

    /// <summary>Opens the Log tab.</summary>
    public Action? OpenLog { get; set; }

    /// <summary>What is typed into the connect card so far, with its dashes.</summary>
    public string EntryText => Entry.Text;

    public Mvvm.Cmd ShowCodeCmd { get; }
    public Mvvm.Cmd CopyCmd { get; }
    public Mvvm.Cmd ConnectCmd { get; }
    public Mvvm.Cmd DisconnectCmd { get; }
    public Mvvm.Cmd CancelCodeCmd { get; }
    public Mvvm.Cmd OpenSettingsCmd { get; }
    public Mvvm.Cmd NewConnectionCmd { get; }
    public Mvvm.Cmd OpenLogCmd { get; }

    public Mvvm.Cmd AskBundleCmd { get; }
    public Mvvm.Cmd OpenBundleFolderCmd { get; }

    /// <summary>Opens a folder in the file manager. Set by the view.</summary>
    public Action<string>? OpenFolder { get; set; }

    /// <summary>Only once a link to the other computer is up and no request is pending.</summary>
    public bool CanAskBundle => _controller.State == RemoteLink.RemoteControllerState.Connected && !_controller.Bundle.IsWaiting;

    /// <summary>A result to show - either in flight or the last one.</summary>
    public bool HasBundleResult => _controller.Bundle.State is not null;
    public bool BundleReceived => _controller.Bundle.State == BundleState.Received;

    public string BundleTitle => T("RemoteBundle_Title", "Diagnostics from {0}", _controller.PeerName);
    public string BundleHint => T("RemoteBundle_Hint",
        "Logs and crash records, scrubbed on {0} before they leave. {0}'s user sees what is sent and allows it, unless {0} trusts this computer.", _controller.PeerName);

    public string BundleTrustNote => T("RemoteBundle_TrustNote",
        "For a computer that trusts this one, the bundle arrives without waiting for an answer.");

    public string BundleResultText
    {
        get
        {
            var b = _controller.Bundle;
            return b.State switch
            {
                BundleState.Waiting =>
                    T("RemoteBundle_Waiting", "Waiting for {0} to allow it. {1} s left.", b.PeerName, b.SecondsLeft),
                BundleState.Received =>
                    T("RemoteBundle_Received", "{0}, saved to {1}", Diagnostics.Bundle.ReportProblemViewModel.FormatSize(b.Size), b.SavedPath),
                BundleState.Declined => T("RemoteBundle_Declined", "{0} declined the request.", b.PeerName),
                BundleState.TimedOut => T("RemoteBundle_TimedOut", "No answer from {0} in 60 s.", b.PeerName),
                BundleState.Failed => T("RemoteBundle_Failed", "The bundle did not arrive intact ({0}). Nothing was kept.", b.FailReason),
                _ => "",
            };
        }
    }
    /// <summary>The outcome on its own: same meaning as <see cref="BundleResultText"/>
    /// without the detail.</summary>
    public string BundleWord => _controller.Bundle.State switch
    {
        BundleState.Waiting => T("RemoteBundle_WordWaiting", "Waiting"),
        BundleState.Received => T("RemoteBundle_WordReceived", "Received"),
        BundleState.Declined => T("RemoteBundle_WordDeclined", "Declined"),
        BundleState.TimedOut => T("RemoteBundle_WordTimedOut", "Timed out"),
        BundleState.Failed => T("RemoteBundle_WordFailed", "Failed"),
        _ => "",
    };

    public bool BundleWordInfo => _controller.Bundle.State is BundleState.Waiting;
    public bool BundleWordGood => _controller.Bundle.State == BundleState.Received;
    public bool BundleWordBad => _controller.Bundle.State is BundleState.Declined or BundleState.Failed;
    public bool BundleWordWarn => _controller.Bundle.State == BundleState.TimedOut;
    public bool IsNotConnectedToRemote => !IsConnectedToRemote;

    /// <summary>Stated once, where the buttons are - not on every command.</summary>
    public string YouControlText => T("RemoteBundle_YouControlFmt", "You control {0}. Every command is logged on both computers.", _controller.PeerName);

    void RaiseBundle()
    {
        // IsNotConnectedToRemote and YouControlText are included because they change with the
        // controller state, just as the bundle properties do.
        foreach (var p in new[] { nameof(CanAskBundle), nameof(HasBundleResult), nameof(BundleReceived),
            nameof(BundleTitle), nameof(BundleHint), nameof(BundleResultText),
            nameof(BundleWord), nameof(BundleWordInfo), nameof(BundleWordGood), nameof(BundleWordBad), nameof(BundleWordWarn),
            nameof(IsNotConnectedToRemote), nameof(YouControlText) })
            Raise(p);
        AskBundleCmd.RaiseCanExecuteChanged();
        OpenBundleFolderCmd.RaiseCanExecuteChanged();
    }

    public Mvvm.Cmd ForgetAllCmd { get; }

    /// <summary>False when no relay URL is set. Shown, rather than
    /// letting someone type a code that can never arrive.</summary>
    public bool IsRelayConfigured => !string.IsNullOrWhiteSpace(_settings.RelayUrl);

    // ---- which face of the card is showing -------------------------------

    public bool CanShowCode => _service.State == RemoteLink.RemoteLinkState.Idle
                            && _controller.State == RemoteLink.RemoteControllerState.Idle;

    public bool IsRemoteLinkAvailable => true;

    public bool HasCode => _service.State == RemoteLink.RemoteLinkState.WaitingForCode && _service.Code is not null;

    public bool HasNoCode => !HasCode;
    public string CodeText => _service.Code is null ? "" : LinkCode.Format(_service.Code);

    public string CountdownText
    {
        get
        {
            // No expiry means no countdown text at all.
            if (_service.CodeExpiresUtc is not { } expires) return "";
            var left = expires - _now();
            // A code past its expiry reads 0:00 rather than a negative time. Minutes are
            // truncated: 125 s left gives "2:05" and 59.9 s gives "0:59".
            if (left < TimeSpan.Zero) left = TimeSpan.Zero;
            return T("RemoteLink_ExpiresFmt", "Expires in {0}.", $"{(int)left.TotalMinutes}:{left.Seconds:00}");
        }
    }

    public bool IsRemoteActive => _service.State == RemoteLink.RemoteLinkState.Connected;
    /// <summary>Either direction. The banner shows under this, and needs to be up in both.</summary>
    public bool HasRemoteLink => IsRemoteActive || IsConnectedToRemote;
    public bool IsRemoteIdle => !HasRemoteLink;

    public string BannerHead => T("RemoteLink_BannerHead", "Remote link is active.");
    /// <summary>
    /// Before the link has a start time, only the peer is shown, with no duration.
    /// </summary>
    public string BannerBody => _service.ConnectedSinceUtc is { } since
        ? $"{BannerWho} {FormatConnectedFor(_now() - since)}"
        : BannerWho;

    /// <summary>Who is actually at the other end, with country and address.</summary>
    public string BannerWho
    {
        get
        {
            var name = _service.PeerName;
            var ip = _service.PeerIp;
            // An empty country code skips the lookup, and the banner then leaves the country out.
            var country = _service.PeerCountry.Length > 0 ? RemoteLink.CountryNames.Localize(_service.PeerCountry, _culture?.Invoke()) : "";
            // Without an address only the name is shown, even when a country is known.
            if (ip.Length == 0) return $"{name}.";
            return country.Length == 0
                ? T("RemoteLink_BannerWhoNoCountryFmt", "{0} ({1}).", name, ip)
                : T("RemoteLink_BannerWhoFmt", "{0} - {1} ({2}).", name, country, ip);
        }
    }

    public string BannerTitle => $"{BannerHead} {BannerBody}";
    public string ConnectionDetail => IsRemoteActive ? BannerTitle : "";

    /// <summary>
    /// How long a link has been up: minutes and seconds under an hour,
    /// hours, minutes and seconds over one.
    /// </summary>
    public string FormatConnectedFor(TimeSpan d)
    {
        // A start time later than now reads as zero time connected.
        if (d < TimeSpan.Zero) d = TimeSpan.Zero;
        // TotalHours is used rather than Hours, so a link up for more than a day keeps counting
        // hours. For example, 3725 s gives 1 h 2 min 5 s and 1500 s gives 25 min 0 s.
        return d.TotalHours >= 1
            ? T("RemoteLink_ConnectedForHoursFmt", "Connected for {0} h {1} min {2} s.", (int)d.TotalHours, d.Minutes, d.Seconds)
            : T("RemoteLink_ConnectedForFmt", "Connected for {0} min {1} s.", d.Minutes, d.Seconds);
    }
public string BannerDetail => _service.LastCommand.Length > 0
        ? T("RemoteLink_BannerLastFmt", "Last command: {0}", _service.LastCommand)
        : T("RemoteLink_BannerNoCommand", "No command yet.");

    /// <summary>
    /// Says who is asking, and how long ago the code was made.
    /// </summary>
    public string AskWho(RemoteLink.RemoteAskInfo who) =>
        T("RemoteLink_AskWhoFmt", "{0} at {1}, {2}, using the code you created {3} seconds ago",
            who.Name, who.Ip.Length == 0 ? T("RemoteLink_AskUnknownAddress", "an unknown address") : who.Ip, CountryText(who.Country), who.CodeAgeSeconds);

    public string AskBody => T("RemoteLink_AskBody",
        "It will be able to launch and close your game clients and send them Squad commands. It will not see your accounts or passwords.");

    /// <summary>A country name, or "an unknown country" when none was given.</summary>
    public string AskCountry(string code) => CountryText(code);

    string CountryText(string code) => code.Length == 0
        ? T("RemoteLink_AskUnknownCountry", "an unknown country")
        : RemoteLink.CountryNames.Localize(code, _culture?.Invoke());

    public string AskTitle => T("RemoteLink_AskTitle", "Allow this computer to connect?");

    // ---- connecting to another computer ----------------------------------

    public bool CanConnect => Entry.IsComplete && !IsConnecting
        && _controller.State == RemoteLink.RemoteControllerState.Idle
        && _service.State == RemoteLink.RemoteLinkState.Idle;

    bool _connecting;
    public bool IsConnecting
    {
        get => _connecting;
        // CanConnect is raised only when the value actually changes.
        private set { if (Set(ref _connecting, value)) { ConnectCmd.RaiseCanExecuteChanged(); Raise(nameof(CanConnect)); } }
    }

    string _lastError = "";
    public string LastError
    {
        get => _lastError;
        set { Set(ref _lastError, value); Raise(nameof(HasError)); }
    }

    public bool HasError => _lastError.Length > 0;

    public string ConnectStatus => _controller.State switch
    {
        RemoteLink.RemoteControllerState.Connecting => T("RemoteLink_Connecting", "Connecting..."),
        RemoteLink.RemoteControllerState.WaitingForApproval => T("RemoteLink_WaitingAllowFmt", "Waiting for {0} to allow it...", _controller.PeerName),
        _ => "",
    };

    /// <summary>True while this computer controls another one.</summary>
    public bool IsConnectedToRemote => _controller.State == RemoteLink.RemoteControllerState.Connected;

    /// <summary>
    /// Without a latency reading, the chip leaves the milliseconds out.
    /// </summary>
    public string ChipText => _controller.LatencyMs is int ms
        ? T("RemoteLink_ChipFmt", "Connected to {0}, {1} ms", _controller.PeerName, ms)
        : T("RemoteLink_ChipNoPing", "Connected to {0}", _controller.PeerName);

    public string RemoteTag => T("RemoteLink_RemoteTagFmt", "Remote, {0}", _controller.PeerName);

    // ---- what the other computer's accounts look like --------------------

    public ObservableCollection<RemoteSquadRow> RemoteSquads { get; } = new();
    public ObservableCollection<RemoteCharacterRow> RemoteCharacters { get; } = new();

    public bool HasRemoteSquads => RemoteSquads.Count > 0;
    public bool HasRemoteCharacters => RemoteCharacters.Count > 0;

    public RemoteLink.RemoteLinkController Controller => _controller;

    /// <summary>
    /// Send a launch to the other computer.
    /// </summary>
    public Task<CommandResult> LaunchRemoteSquadAsync(string squad)
        => _controller.SendAsync(id => VALNOTRA.RemoteLink.Protocol.CommandValidator.LaunchSquad(id, squad));

    public Task<CommandResult> LaunchRemoteCharacterAsync(string c)
        => _controller.SendAsync(id => VALNOTRA.RemoteLink.Protocol.CommandValidator.LaunchCharacter(id, c));

    public string ComputerName
    {
        get => _settings.ComputerName;
        set
        {
            if (_settings.ComputerName != value)
            {
                // Stored trimmed, and a null name is stored as empty. Every change is saved at
                // once.
                _settings.ComputerName = (value ?? "").Trim();
                _store.Save(_settings);
                Raise(nameof(ComputerName));
            }
        }
    }

    /// <summary>A new random name, saved.</summary>
    public string RerollName()
    {
        // Goes through the setter, so the new name is saved and raised.
        ComputerName = VALNOTRA.Desktop.RemoteLink.FunName.NewSafe();
        return ComputerName;
    }

    public bool AllowWithoutAsking
    {
        get => _settings.AllowWithoutAsking;
        set
        {
            if (_settings.AllowWithoutAsking != value)
            {
                _settings.AllowWithoutAsking = value;
                _store.Save(_settings);
                Raise(nameof(AllowWithoutAsking));
            }
        }
    }

    // ---- trusted computers ------------------------------------------------

    public ObservableCollection<TrustedRow> TrustedRows { get; } = new();
    public bool HasTrusted => TrustedRows.Count > 0;
    public bool HasNoTrusted => !HasTrusted;

    public bool HasNoActivity => RecentActivity.Count == 0;

    public string ActivityText(RemoteLink.RemoteActivity a)
    {
        // The time of day is shown in local time.
        var when = a.TimeUtc.ToLocalTime().ToString("HH:mm");
        // An unknown kind shows only the time, and an unknown outcome reads as "failed".
        return a.Kind switch
        {
            "connected" => T("RemoteLink_ActConnectedFmt", "{0}  {1} connected", when, a.Peer),
            "ended" => T("RemoteLink_ActEndedFmt", "{0}  {1} disconnected", when, a.Peer),
            "denied" => T("RemoteLink_ActDeniedFmt", "{0}  {1} was not allowed to connect", when, a.Peer),
            "trusted" => T("RemoteLink_ActTrustedFmt", "{0}  {1} is now a trusted computer", when, a.Peer),
            "command" => T("RemoteLink_ActCommandFmt", "{0}  {1}: {2} ({3})", when, a.Peer, a.Detail, a.Outcome switch
            {
                "ok" => T("RemoteLink_OutcomeOk", "done"),
                "refused" => T("RemoteLink_OutcomeRefused", "refused"),
                "sent" => T("RemoteLink_OutcomeSent", "sent"),
                "declined" => T("RemoteLink_OutcomeDeclined", "declined"),
                "timed out" => T("RemoteLink_OutcomeTimedOut", "timed out"),
                _ => T("RemoteLink_OutcomeFailed", "failed"),
            }),
            _ => when,
        };
    }
    public ObservableCollection<string> RecentActivity { get; } = new();

    public void RefreshTrusted()
    {
        // The rows are rebuilt from scratch, so a removed computer disappears and the order
        // follows the latest connection.
        TrustedRows.Clear();
        if (_trust is not null)
            // Most recent first: the computer used last is the one being looked for.
            foreach (var t in _trust.List().OrderByDescending(x => x.LastConnectedUtc))
            {
                // Copied into a local so each row's commands act on their own computer.
                var fp = t.Fingerprint;
                // Any direction other than "controls" is shown as the other computer controlling
                // this one.
                var dir = t.Direction == "controls"
                    ? T("RemoteLinkSettings_DirControls", "This computer controls it")
                    : T("RemoteLinkSettings_DirControlledBy", "It controls this computer");
                // The row's Connect is enabled only for a computer this one controls, and only
                // while both sides are idle.
                TrustedRows.Add(new(t.Name, dir,
                    T("RemoteLinkSettings_LastConnectedFmt", "Last connected {0}", t.LastConnectedUtc.ToLocalTime().ToString("g")),
                    CanConnect: t.Direction == "controls",
                    Fingerprint: fp,
                    Direction: t.Direction,
                    ConnectCmd: new(() => ConnectTrustedAsync(fp), () => t.Direction == "controls" && CanShowCode),
                    RemoveCmd: new(() => RemoveTrustedAsync(t.Name, fp, t.Direction))));
            }
        Raise(nameof(HasTrusted));
        Raise(nameof(HasNoTrusted));
        ForgetAllCmd?.RaiseCanExecuteChanged();
    }

    async Task RemoveTrustedAsync(string name, string fp, string dir)
    {
        // With no dialog service, the computer is removed without asking.
        if (_dialogs is not null && !await _dialogs.ConfirmAsync(
                T("RemoteLinkSettings_RemoveConfirmTitleQ", "Remove the trusted computer '{0}'?", name),
                T("RemoteLinkSettings_RemoveConfirmFmt", "It will need a new code to connect again."),
                T("RemoteLinkSettings_RemoveAccept", "Remove computer"), T("Common_Cancel", "Cancel"), Dialogs.ConfirmKind.FarReaching))
            return;
        _trust?.Remove(fp, dir);
    }

    async Task ConnectTrustedAsync(string fingerprint)
    {
        // This computer cannot control another while it is showing a code or being controlled.
        if (_service.State != RemoteLink.RemoteLinkState.Idle) { LastError = ErrorText("RemoteLink_ErrBusy"); return; }
        IsConnecting = true; LastError = "";
        // A null or empty key from the controller gives an empty error, so a successful connect
        // clears any error.
        try { LastError = ErrorText(await _controller.ConnectTrustedAsync(fingerprint)); }
        finally { IsConnecting = false; }
        // Runs after the finally block, so IsConnecting is already false when the state is
        // re-raised.
        OnChanged();
    }

    /// <summary>
    /// A remote-link error key in words. Null or empty means no error.
    /// </summary>
    public string ErrorText(string key) => key switch
    {
        null or "" => "",
        "RemoteLink_ErrWrongCode" => T(key, "That code is not valid or has expired."),
        "RemoteLink_ErrBusy" => T(key, "That computer is busy with another connection."),
        "RemoteLink_ErrLocked" => T(key, "Too many wrong codes. Try again in a few minutes."),
        "RemoteLink_ErrDenied" => T(key, "The other computer did not allow the connection."),
        "RemoteLink_ErrTimedOut" => T(key, "The request timed out before it was answered."),
        "RemoteLink_ErrExpired" => T(key, "The code expired. Show a new one."),
        "RemoteLink_ErrNoRelay" => T(key, "Remote link is not set up in this build yet."),
        "RemoteLink_ErrOffline" => T(key, "Could not reach the Remote link service."),
        "RemoteLink_ErrNameBlocked" => T(key, "The name shown to other computers matches one of your account logins, so it was blocked. Change it in Settings to a name that is not an account login."),
        "RemoteLink_ErrNotACode"       => T(key, "That is not a complete code."),
        "RemoteLink_ErrPeerOffline"    => T(key, "That computer cannot be reached right now. GarteTro must be running on it."),
        "RemoteLink_ErrNotTrusted"     => T(key, "That computer no longer trusts this one. Connect with a new code."),
        _ => T("RemoteLink_ErrGeneric", "The connection ended."),
    };

    // ---- commands ---------------------------------------------------------

    /// <summary>Creates a code as soon as the page has nothing better to show.</summary>
    public Task EnsureCodeAsync() => CanShowCode && !HasCode ? ShowCodeAsync() : Task.CompletedTask;

    async Task ShowCodeAsync()
    {
        // A code cannot be shown while this computer is connecting to, or controlling, another.
        if (_controller.State != RemoteLink.RemoteControllerState.Idle)
        {
            LastError = ErrorText("RemoteLink_ErrBusy");
            return;
        }
        // On success the key is empty, which clears any earlier error.
        LastError = ErrorText(await _service.StartCodeAsync());
        OnChanged();
    }

    async Task ConnectAsync()
    {
        if (_service.State != RemoteLink.RemoteLinkState.Idle)
        {
            LastError = ErrorText("RemoteLink_ErrBusy");
            return;
        }
        IsConnecting = true;
        LastError = "";
        try
        {
            // The canonical form is sent, not the text with its dashes.
            LastError = ErrorText(await _controller.ConnectAsync(Entry.Canonical));
        }
        finally
        {
            IsConnecting = false;
        }
        OnChanged();
    }

    /// <summary>
    /// Writes the signal a diagnostic bundle reads to say whether a remote-link session is
    /// live, and clears it when the session ends.
    ///
    /// Also picks up an end request written by the client, and ends the link.
    /// </summary>
    void PublishClientSignal()
    {
        // A null SignalDir means the default location is used.
        var dir = SignalDir ?? VALNOTRA.Bradetro.Diagnostics.RemoteLinkSignal.DefaultDir();
        if (_service.State == RemoteLink.RemoteLinkState.Connected)
        {
            // _signalOn records whether the active signal has been written, so ClearActive runs
            // once per link and not on every idle change.
            if (!_signalOn)
            {
                // A request left over from a link that already ended must not end this one.
                _signalOn = true;
                VALNOTRA.Bradetro.Diagnostics.RemoteLinkSignal.TakeEndRequest(dir);
            }
            else if (VALNOTRA.Bradetro.Diagnostics.RemoteLinkSignal.TakeEndRequest(dir))
            {
                // The return skips WriteActive, so a link being ended is not published as active
                // again. _signalOn stays set, and the next change after the disconnect clears the
                // signal.
                _ = _service.DisconnectAsync("client-end-link");
                return;
            }
            VALNOTRA.Bradetro.Diagnostics.RemoteLinkSignal.WriteActive(dir,
                _service.PeerName,
                _service.PeerCountry.Length > 0 ? RemoteLink.CountryNames.Localize(_service.PeerCountry, _culture?.Invoke()) : "",
                _service.LastCommand);
        }
        else if (_signalOn)
        {
            _signalOn = false;
            VALNOTRA.Bradetro.Diagnostics.RemoteLinkSignal.ClearActive(dir);
        }
    }

    /// <summary>Null reads the real location.</summary>
    public string? SignalDir { get; set; }

    async Task DisconnectAllAsync()
    {
        // Each side is ended only when it is not idle, so either, both or neither may be
        // disconnected.
        if (_service.State != RemoteLink.RemoteLinkState.Idle) await _service.DisconnectAsync("user-disconnect");
        if (_controller.State != RemoteLink.RemoteControllerState.Idle) await _controller.DisconnectAsync();
    }

    /// <summary>
    /// Fires when a link comes up, from either direction. Raised once per link, on the
    /// change from down to up, not for every change while it stays up.
    /// </summary>
    public event Action? LinkCameUp;
    bool _wasRemoteActive;
    bool _wasConnectedToRemote;
    readonly object _linkEdge = new();

    bool _signalOn;

    public void OnChanged()
    {
        // Marshalled, not run here: Changed is raised from socket threads, and every
        // property and command re-raised below is read by the UI.
        _ui.Post(() =>
        {
        // The lists are rebuilt on every change, and are empty unless this computer controls
        // another.
        RefreshRemoteLists();
        RefreshActivity();
        RaiseBundle();
        foreach (var p in new[] { nameof(HasCode), nameof(HasNoCode), nameof(CodeText), nameof(CountdownText),
            nameof(IsRemoteActive), nameof(IsRemoteIdle), nameof(HasRemoteLink),
            nameof(BannerTitle), nameof(BannerBody), nameof(BannerWho), nameof(ConnectionDetail), nameof(BannerDetail),
            nameof(IsConnectedToRemote), nameof(ChipText),
            nameof(ConnectStatus), nameof(CanShowCode), nameof(CanConnect), nameof(RemoteTag) })
            Raise(p);

        ShowCodeCmd.RaiseCanExecuteChanged();
        ConnectCmd.RaiseCanExecuteChanged();
        // Each trusted row's Connect depends on CanShowCode, which may have just changed.
        foreach (var t in TrustedRows) t.ConnectCmd.RaiseCanExecuteChanged();

        // Edge, not level: LinkCameUp fires when a link comes up, not every time
        // anything changes while it stays up.
        bool cameUp;
        // The lock keeps the read of both states and the update of both flags together. Two
        // OnChanged calls that overlap cannot both see the link as down and both report it coming
        // up. Each direction is tracked on its own, so taking control of another computer while
        // this one is already hosted still counts as a link coming up.
        lock (_linkEdge)
        {
            var nowUp = IsRemoteActive;
            var nowCtrl = IsConnectedToRemote;
            cameUp = (nowUp && !_wasRemoteActive) || (nowCtrl && !_wasConnectedToRemote);
            _wasRemoteActive = nowUp;
            _wasConnectedToRemote = nowCtrl;
        }
        // Invoked after the lock is released, so a handler that does slow work does not hold up
        // another caller's edge check.
        if (cameUp) LinkCameUp?.Invoke();

        // An error the service or controller left behind, unless one is already shown.
        var key = _service.LastErrorKey ?? _controller.LastErrorKey;
        // The service's key wins when both sides left one. An error already on screen is kept, so
        // one set by a command just before is not overwritten by a leftover key.
        if (key is not null && !HasError) LastError = ErrorText(key);

        if (_service.State is RemoteLink.RemoteLinkState.WaitingForCode or RemoteLink.RemoteLinkState.Connected
            || _controller.State == RemoteLink.RemoteControllerState.Connected)
        {
            // Only one timer ever exists. It is created the first time the code is waiting or a
            // link is up, fires first after one second and then every second. Its callback runs on
            // a pool thread and posts its work to the UI.
            _tick ??= new System.Threading.Timer(_ => _ui.Post(() =>
            {
                // The bundle countdown advances only while this timer runs, so it stops once
                // neither a code nor a link keeps the timer alive.
                _controller.Bundle.Tick(); Raise(nameof(BundleResultText));
                // The expiry, as a state read rather than an event, so the
                // poll does the telling.
                Raise(nameof(CountdownText));
                if (_service.State == RemoteLink.RemoteLinkState.Connected)
                {
                    // Elapsed time is a state read, not an event - the poll is
                    // what makes it count.
                    Raise(nameof(BannerTitle)); Raise(nameof(BannerBody)); Raise(nameof(ConnectionDetail));
                }
                // Polls so an end request is picked up while the link is up.
                PublishClientSignal();
            }), null, 1000, 1000);
        }
        else
        {
            // Nothing time-based needs a refresh once no code is waiting and no link is up in
            // either direction.
            _tick?.Dispose();
            _tick = null;
        }
        // The state this reads may have moved; publish now rather than on the next tick.
        PublishClientSignal();
        });
    }

    void RefreshRemoteLists()
    {
        RemoteSquads.Clear();
        RemoteCharacters.Clear();
        // Squads and characters are shown only while controlling, so the lists empty as soon as
        // the link drops.
        if (_controller.State == RemoteLink.RemoteControllerState.Connected)
        {
            // A squad with one member takes the singular text. Every other count, including zero,
            // uses the plural format.
            foreach (var s in _controller.Squads)
                RemoteSquads.Add(new(s.Name,
                    s.Members.Count == 1 ? T("Launch_CountOne", "1 character") : T("Launch_CountFmt", "{0} characters", s.Members.Count),
                    _controller.PeerName, s.Members));
            foreach (var c in _controller.Characters)
                RemoteCharacters.Add(new(c, _controller.PeerName));
        }
        Raise(nameof(HasRemoteSquads));
        Raise(nameof(HasRemoteCharacters));
    }

    void RefreshActivity()
    {
        RecentActivity.Clear();
        // Newest first, at most eight entries. With ten entries, entries ten down to three are
        // shown.
        foreach (var a in _service.Recent.TakeLast(8).Reverse())
            RecentActivity.Add(ActivityText(a));
        Raise(nameof(HasNoActivity));
    }
}
