/*
 * Gives the Services pane one editable card per notification service. A ServiceCardViewModel reads
 * and writes its service's part of the shared NotificationSettings through CardField instances
 * whose get and set delegates point straight at settings properties. An edit runs through the
 * CardField.Value setter, which trims, stores and re-validates, then calls the card's
 * OnFieldChanged. That handler switches the service off if it no longer validates, saves, and
 * refreshes the switch, setup and test state. Send test calls the injected sender, turns an
 * exception into a failed result, and ShowResult writes the last-test line with a local time and a
 * scrubbed detail.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using VALNOTRA.Desktop.Localization;
using VALNOTRA.Desktop.Mvvm;
using VALNOTRA.Desktop.Notifications;

namespace VALNOTRA.Desktop.ViewModels;

/// <summary>
/// One editable credentials field, validated after every change.
/// </summary>
public sealed class CardField : ObservableBase
{
    private readonly Func<string> _get;
    private readonly Action<string> _set;
    private readonly Func<string, string?> _validate;
    private readonly Action _changed;
    private bool _revealed;
    private readonly Func<string, string>? _text;

    /// <summary>
    /// The validator returns null for a valid value or a message key otherwise, and changed is
    /// called after every accepted edit.
    /// </summary>
    internal CardField(string id, string labelKey, string labelEn, bool secret,
        Func<string> get, Action<string> set, Func<string, string?> validate, Action changed,
        Func<string, string>? text, string? placeholder = null)
    {
        Id = id;
        IsSecret = secret;
        _get = get;
        _set = set;
        _validate = validate;
        _changed = changed;
        // The label is resolved once here and stored, unlike ToggleText, which is looked up again
        // on each read.
        Label = LocFormat.Text(text, labelKey, labelEn);
        Placeholder = placeholder ?? "";
        ToggleCmd = new Cmd(() => Revealed = !Revealed);
        _text = text;
        // Validating the stored value at construction lets a saved but invalid value show its
        // error as soon as the card appears.
        Refresh();
    }

    public string Id { get; }
    public string Label { get; }
    public string Placeholder { get; }
    public bool IsSecret { get; }
    public Cmd ToggleCmd { get; }

    /// <summary>True while the field is a secret shown as dots.</summary>
    public bool IsMasked => IsSecret && !_revealed;

    public bool Revealed
    {
        get => _revealed;
        set { if (Set(ref _revealed, value)) { Raise(nameof(IsMasked)); Raise(nameof(ToggleText)); } }
    }

    public string ToggleText => LocFormat.Text(_text, _revealed ? "Notify_Svc_Hide" : "Notify_Svc_Show", _revealed ? "Hide" : "Show");

    public string ToggleLabel => LocFormat.Text(_text, "Notify_Svc_ToggleFor", "Show or hide: {0}", Label);

    public string Value
    {
        get => _get();
        set
        {
            // Null becomes an empty string and spaces are trimmed before comparing, so typing "
            // abc " over a stored "abc" is a no-op with no save.
            var v = (value ?? "").Trim();
            if (v == _get()) return;
            // The order matters: the value is stored and re-validated before _changed runs, so the
            // card's OnFieldChanged sees the new HasError when it computes IsSetUp.
            _set(v);
            Refresh();
            Raise(nameof(Value));
            _changed();
        }
    }

    private string _error = "";

    /// <summary>The highlighted message under the field, empty when it is fine.</summary>
    public string Error
    {
        get => _error;
        private set { if (Set(ref _error, value)) Raise(nameof(HasError)); }
    }

    public bool HasError => _error.Length > 0;

    internal void Refresh()
    {
        // A null key clears the error; any other key is translated, with KeyEn giving the English
        // fallback.
        var key = _validate(_get());
        Error = key is null
            ? ""
            : LocFormat.Text(_text, key, KeyEn(key));
    }

    /// <summary>
    /// Lets the owner tell bindings to re-read Value without going through the setter's trim,
    /// validation and change callback.
    /// </summary>
    internal void RaiseValue() => Raise(nameof(Value));

    /// <summary>Engine key -> English message.</summary>
    private static string KeyEn(string key) => key switch
    {
        "Notify_Err_Webhook" => "Enter a Discord webhook address: https://discord.com/api/webhooks/...",
        "Notify_Err_Server" => "Enter a server address that starts with http:// or https://",
        "Notify_Err_Topic" => "Use letters, digits, - and _ only (up to 64)",
        _ => key,
    };
}

/// <summary>One service card on the Services pane (Discord, Pushover or ntfy):
/// a switch, the credential fields with Show/Hide toggles, a note and a
/// Send test row.</summary>
public sealed class ServiceCardViewModel : ObservableBase
{
    /// <summary>How the last test ended, or a dim idle line.</summary>
    public enum LastKind { None, Ok, Failed, Dim }

    private readonly NotificationSettings _settings;
    private readonly Action _save;
    private readonly Func<NotifyService, Task<DeliveryResult>> _sendTest;
    /// <summary>
    /// Applied to every result detail before it is shown on the last-test line.
    /// </summary>
    private readonly Func<string, string> _scrub;
    private readonly Func<string, string>? _text;
    /// <summary>
    /// Supplies the current time for failure timestamps and for deciding whether a result was
    /// today.
    /// </summary>
    private readonly Func<DateTime> _clock;
    private bool _busy;
    private LastKind _lastKind;
    private string _last = "";

    internal ServiceCardViewModel(NotifyService service, NotificationSettings s, Action save,
        Func<NotifyService, Task<DeliveryResult>> sendTest, DeliveryResult? last,
        Func<string, string> scrub, Func<string, string>? text, Func<DateTime> clock)
    {
        Service = service;
        _settings = s;
        _save = save;
        _sendTest = sendTest;
        _scrub = scrub;
        _text = text;
        _clock = clock;
        // Any service other than Pushover or ntfy is treated as Discord, the same default that
        // SetEnabled and BuildFields use.
        Name = service switch
        {
            NotifyService.Pushover => "Pushover",
            NotifyService.Ntfy => "ntfy",
            _ => "Discord",
        };
        Fields = new ObservableCollection<CardField>(BuildFields());
        // The command's can-execute test is CanSendTest, so it must be re-raised whenever setup or
        // the busy flag changes.
        SendTestCmd = new Cmd(SendTestAsync, () => CanSendTest);
        // A stored result from an earlier test is shown if one is given; otherwise the idle line
        // is chosen from the setup state.
        if (last is not null) ShowResult(last); else RefreshIdleLast();
    }

    public NotifyService Service { get; }

    /// <summary>The tab that owns this card.</summary>
    public ServicesTabViewModel? Tab { get; internal set; }

    /// <summary>Service name for headers and the switch label.</summary>
    public string Name { get; }

    /// <summary>The service's credential fields in display order.</summary>
    public ObservableCollection<CardField> Fields { get; }

    public Cmd SendTestCmd { get; }

    /// <summary>Accessible name for this service's big switch.</summary>
    public string SwitchLabel => LocFormat.Text(_text, "Notify_Svc_SwitchLabel", "Send to {0}", Name);

    /// <summary>The muted line under the switch row, naming the service and what
    /// its credentials are used for.</summary>
    public string Note => Service switch
    {
        NotifyService.Pushover => LocFormat.Text(_text, "Notify_Svc_PushoverNote", "Paid phone app. Moved here from Huàn Combat; your saved keys came with it."),
        NotifyService.Ntfy => LocFormat.Text(_text, "Notify_Svc_NtfyNote", "Free. Install the ntfy app and subscribe to your topic."),
        _ => LocFormat.Text(_text, "Notify_Svc_DiscordNote", "Posts to a channel. In Discord: channel settings, Integrations, Webhooks, New Webhook, Copy Webhook URL."),
    };

    /// <summary>Second grey line, Discord only: its webhooks carry no priority,
    /// so higher priorities go in as a visible marker.</summary>
    public string ExtraNote => Service == NotifyService.Discord
        ? LocFormat.Text(_text, "Notify_Svc_DiscordPriority", "Discord has no priority, so high and urgent alerts start with [HIGH] or [URGENT].")
        : "";

    public bool HasExtraNote => ExtraNote.Length > 0;

    /// <summary>Send test, or Sending... while the request is in flight.</summary>
    public string SendTestText => _busy
        ? LocFormat.Text(_text, "Notify_Svc_Sending", "Sending...")
        : LocFormat.Text(_text, "Notify_Svc_SendTest", "Send test");

    /// <summary>True when the service is configured and every field checks out.</summary>
    public bool IsSetUp => _settings.IsConfigured(Service) && Fields.All(f => !f.HasError);

    /// <summary>A test needs the service set up, and no test already in flight.</summary>
    public bool CanSendTest => IsSetUp && !_busy;

    /// <summary>The row's switch: whether alerts go out on this service.</summary>
    public bool Enabled
    {
        // The switch state is read from the settings on each get, so a change made in
        // OnFieldChanged shows up once Enabled is raised.
        get => _settings.IsEnabled(Service);
        set
        {
            // a service that is not set up cannot be switched on
            if (value && !IsSetUp) { Raise(nameof(Enabled)); return; }
            // Setting the current value again returns here without saving.
            if (_settings.IsEnabled(Service) == value) return;
            SetEnabled(value);
            _save();
            Raise(nameof(Enabled));
            // Switching can change the idle line, so it is recomputed after saving.
            RefreshIdleLast();
        }
    }

    /// <summary>The last-test line: a timestamped summary of the outcome.</summary>
    public string LastText { get => _last; private set => Set(ref _last, value); }
    public LastKind LastState
    {
        get => _lastKind;
        // LastOk and LastFailed are derived from this, so both are raised whenever the kind
        // changes.
        private set { if (Set(ref _lastKind, value)) { Raise(nameof(LastOk)); Raise(nameof(LastFailed)); } }
    }
    public bool LastOk => _lastKind == LastKind.Ok;
    public bool LastFailed => _lastKind == LastKind.Failed;

    private void SetEnabled(bool v)
    {
        switch (Service)
        {
            case NotifyService.Pushover: _settings.Pushover.Enabled = v; break;
            case NotifyService.Ntfy: _settings.Ntfy.Enabled = v; break;
            default: _settings.Discord.Enabled = v; break;
        }
    }

    /// <summary>
    /// Pushover gets two fields, ntfy three and Discord one. Only the ntfy server, the ntfy topic
    /// and the Discord webhook are validated.
    /// </summary>
    private System.Collections.Generic.IEnumerable<CardField> BuildFields()
    {
        switch (Service)
        {
            case NotifyService.Pushover:
                yield return NewField("po-user", "Notify_Svc_UserKey", "User key", true, () => _settings.Pushover.UserKey,
                     v => _settings.Pushover.UserKey = v, _ => null);
                yield return NewField("po-token", "Notify_Svc_AppToken", "App token", true, () => _settings.Pushover.AppToken,
                     v => _settings.Pushover.AppToken = v, _ => null);
                break;
            case NotifyService.Ntfy:
                // Unlike the topic and webhook validators, this one has no empty-value exception,
                // so TryServerUri alone decides whether an empty server is an error.
                yield return NewField("nt-server", "Notify_Svc_Server", "Server", false, () => _settings.Ntfy.Server,
                     v => _settings.Ntfy.Server = v, v => NtfySender.TryServerUri(v, out _) ? null : "Notify_Err_Server", ph: "https://ntfy.sh");
                // An empty topic passes here. Whether the service counts as configured is left to
                // IsConfigured.
                yield return NewField("nt-topic", "Notify_Svc_Topic", "Topic (keep it secret: anyone with it can read)", true, () => _settings.Ntfy.Topic,
                     v => _settings.Ntfy.Topic = v, v => v.Length == 0 || NtfySender.IsValidTopic(v) ? null : "Notify_Err_Topic");
                yield return NewField("nt-token", "Notify_Svc_AccessToken", "Access token (optional, for a protected server)", true, () => _settings.Ntfy.AccessToken,
                     v => _settings.Ntfy.AccessToken = v, _ => null, ph: "None");
                break;
            default:
                yield return NewField("dc-url", "Notify_Svc_Webhook", "Webhook URL", true, () => _settings.Discord.WebhookUrl,
                     v => _settings.Discord.WebhookUrl = v,
                     v => v.Length == 0 || DiscordSender.IsWebhookUrl(v) ? null : "Notify_Err_Webhook",
                     ph: "https://discord.com/api/webhooks/...");
                break;
        }
    }

    /// <summary>
    /// Every field gets OnFieldChanged as its change callback, which ties each edit to the card's
    /// save and refresh.
    /// </summary>
    private CardField NewField(string id, string key, string en, bool secret, Func<string> get, Action<string> set, Func<string, string?> validate, string? ph = null) =>
        new(id, key, en, secret, get, set, validate, OnFieldChanged, _text, ph);

    /// <summary>
    /// This runs after the field has stored and re-validated its value. It calls SetEnabled
    /// directly, because the Enabled setter would refuse nothing here but would save and refresh a
    /// second time. It saves on every edit, even when the service stays off.
    /// </summary>
    internal void OnFieldChanged()
    {
        // an enabled service can never point at credentials that no longer validate
        if (_settings.IsEnabled(Service) && !IsSetUp) SetEnabled(false);
        _save();
        // Raised even when nothing changed, so a switch that was just forced off redraws.
        Raise(nameof(Enabled));
        Raise(nameof(IsSetUp));
        Raise(nameof(CanSendTest));
        // Cmd does not watch CanSendTest, so the button's enabled state is refreshed explicitly.
        SendTestCmd.RaiseCanExecuteChanged();
        RefreshIdleLast();
    }

    private async Task SendTestAsync()
    {
        // Guards against a second run, such as a repeated invoke before the command's state has
        // updated.
        if (!CanSendTest) return;
        // The busy flag is set before the await, which changes the button text and disables it
        // while the request is in flight.
        _busy = true;
        Raise(nameof(SendTestText));
        Raise(nameof(CanSendTest));
        SendTestCmd.RaiseCanExecuteChanged();
        try
        {
            DeliveryResult r;
            // ConfigureAwait(true) resumes on the captured context, where the property
            // notifications that follow are raised.
            try { r = await _sendTest(Service).ConfigureAwait(true); }
            catch (Exception ex) { r = new DeliveryResult(Service, DeliveryOutcome.Failed, ex.GetType().Name, _clock()); }
            ShowResult(r);
        }
        finally
        {
            // Resetting the flag in finally re-enables the button even if ShowResult throws.
            _busy = false;
            Raise(nameof(SendTestText));
            Raise(nameof(CanSendTest));
            SendTestCmd.RaiseCanExecuteChanged();
        }
    }

    internal void ShowResult(DeliveryResult r)
    {
        var when = When(r.AtUtc);
        // A null detail becomes empty before scrubbing. Any outcome other than Sent or Failed is
        // shown dimmed as not sent.
        var detail = _scrub(r.Detail ?? "");
        switch (r.Outcome)
        {
            case DeliveryOutcome.Sent:
                LastText = LocFormat.Text(_text, "Notify_Svc_LastSent", "Last: sent {0}", when);
                LastState = LastKind.Ok;
                break;
            case DeliveryOutcome.Failed:
                LastText = LocFormat.Text(_text, "Notify_Svc_LastFailed", "Last: failed {0}. {1}", when, detail);
                LastState = LastKind.Failed;
                break;
            default:
                LastText = LocFormat.Text(_text, "Notify_Svc_LastSkipped", "Last: not sent {0}. {1}", when, detail);
                LastState = LastKind.Dim;
                break;
        }
    }

    private void RefreshIdleLast()
    {
        // A real Ok or Failed result is kept only while the service is still set up. For example,
        // after a failed test, clearing the webhook makes IsSetUp false and the line becomes "not
        // set up". A Dim result is always replaced.
        if (LastState is LastKind.Ok or LastKind.Failed && IsSetUp) return;
        LastText = IsSetUp
            ? LocFormat.Text(_text, "Notify_Svc_LastNone", "Last: no test sent yet")
            : LocFormat.Text(_text, "Notify_Svc_LastNotSetUp", "Last: not set up");
        LastState = LastKind.Dim;
    }

    private string When(DateTime utc)
    {
        // Only a UTC time is converted; Local and Unspecified times are shown as they are.
        var d = utc.Kind == DateTimeKind.Utc ? utc.ToLocalTime() : utc;
        var now = _clock().ToLocalTime();
        // A result from the current local day shows as hours and minutes plus "today"; an older
        // one adds the day and abbreviated month in the current culture.
        return d.Date == now.Date
            ? LocFormat.Text(_text, "Notify_Svc_Today", "{0} today", d.ToString("HH:mm"))
            : d.ToString("d MMM HH:mm");
    }
}
