/*
 * Backs a notifications services tab made of three service cards, Pushover, ntfy and Discord,
 * built from shared settings, a save action and a test sender. Each card is given a reference back
 * to this tab. For ntfy, the tab builds a subscription link from the stored server and topic, a QR
 * PNG of that link and a copy command. Edits to the ntfy card's server and topic fields re-raise
 * the link, the QR image, the copy command's state and the copy status. The QR renderer, scrubber
 * and clock fall back to defaults when not supplied.
 */
using System.Collections.Generic;
using VALNOTRA.Desktop.Localization;
using VALNOTRA.Desktop.Mvvm;
using VALNOTRA.Desktop.Notifications;

namespace VALNOTRA.Desktop.ViewModels;

/// <summary>Screen model for the Notifications page&#x27;s Services tab: Pushover, ntfy and Discord.
/// State lives in <see cref="NotificationSettings"/>, so this is edit-and-save, not live-pushed.</summary>
public sealed class ServicesTabViewModel : ObservableBase
{
    private readonly NotificationSettings _settings;
    private readonly System.Func<string, string>? _text;
    private readonly System.Action<string>? _copy;
    /// <summary>
    /// Turns a link into PNG bytes. A null result means there is no image to show.
    /// </summary>
    private readonly System.Func<string, byte[]?> _qr;
    private string _copyStatus = "";

    public ServicesTabViewModel(
        NotificationSettings settings,
        System.Action save,
        System.Func<VALNOTRA.Desktop.Notifications.NotifyService, System.Threading.Tasks.Task<DeliveryResult>> sendTest,
        System.Func<VALNOTRA.Desktop.Notifications.NotifyService, DeliveryResult>? lastResult = null,
        System.Func<string, string>? scrub = null,
        System.Func<string, string>? text = null,
        System.Action<string>? copy = null,
        System.Func<string, byte[]?>? qr = null,
        System.Func<System.DateTime>? clock = null)
    {
        _settings = settings;
        _text = text;
        _copy = copy;
        _qr = qr ?? NotifyQr.Png;
        // An unset scrubber passes text through unchanged, and an unset clock reads the current
        // UTC time.
        System.Func<string, string> scrubFn = scrub ?? (x => x);
        System.Func<System.DateTime> clockFn = clock ?? (() => System.DateTime.UtcNow);

        // With no lastResult function, each card starts with a null last result.
        Pushover = new ServiceCardViewModel(NotifyService.Pushover, settings, save, sendTest, lastResult?.Invoke(NotifyService.Pushover), scrubFn, text, clockFn);
        Ntfy = new ServiceCardViewModel(NotifyService.Ntfy, settings, save, sendTest, lastResult?.Invoke(NotifyService.Ntfy), scrubFn, text, clockFn);
        Discord = new ServiceCardViewModel(NotifyService.Discord, settings, save, sendTest, lastResult?.Invoke(NotifyService.Discord), scrubFn, text, clockFn);
        // Fixed display order for the cards.
        Cards = new[] { Pushover, Ntfy, Discord };
        foreach (ServiceCardViewModel card in Cards)
        {
            // Each card gets a reference to this tab, set after all three exist.
            card.Tab = this;
        }

        // The QR image and the link track the two fields that define the topic.
        TopicField.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(CardField.Value)) RaiseLink(); };
        // Only changes to the field's Value matter here. Other property changes on the field are
        // ignored.
        ServerField.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(CardField.Value)) RaiseLink(); };

        GenerateCmd = new Cmd(Generate);
        // Enabled only while HasLink is true. RaiseLink refreshes this state whenever the link may
        // have changed.
        CopyLinkCmd = new Cmd(CopyLink, () => HasLink);
    }

    /// <summary>
    /// Wires the tab to a notification hub. The QR renderer and clock keep their defaults.
    /// </summary>
    public static ServicesTabViewModel For(NotificationHub hub, System.Func<string, string> text, System.Action<string> copy)
    {
        return new ServicesTabViewModel(
            hub.Settings,
            hub.SaveSettings,
            hub.SendTestAsync,
            hub.Broadcaster.LastResult,
            hub.Scrub,
            text,
            copy);
    }

    public ServiceCardViewModel Pushover { get; }
    public ServiceCardViewModel Ntfy { get; }
    public ServiceCardViewModel Discord { get; }
    public IReadOnlyList<ServiceCardViewModel> Cards { get; }
    public Cmd GenerateCmd { get; }
    public Cmd CopyLinkCmd { get; }

    /// <summary>
    /// Relies on the ntfy card listing its server field first and its topic second. Reordering that
    /// card's fields would point these properties at the wrong inputs.
    /// </summary>
    public CardField ServerField => Ntfy.Fields[0];
    public CardField TopicField => Ntfy.Fields[1];

    public string ToastNote => LocFormat.Text(_text, "Notify_Page_ToastNote", "The tray item Toast alerts only controls Windows pop-ups for session events on this PC. It does not change what is sent to these services.");
    public string SharedNote => LocFormat.Text(_text, "Notify_Page_Intro", "All clients on this PC share these settings. An alert goes to every service that is on and set up.");
    public string PrivacyNote => LocFormat.Text(_text, "Notify_Svc_Privacy", "Keys, tokens, the topic and the webhook are stored encrypted for your Windows user on this PC. They never go to the game, the logs, the history or a problem report.");
    public string GenerateText => LocFormat.Text(_text, "Notify_Svc_Generate", "Generate");
    public string CopyLinkText => LocFormat.Text(_text, "Notify_Svc_CopyLink", "Copy link");
    public string QrHint => LocFormat.Text(_text, "Notify_Svc_QrHint", "Scan with the ntfy app, or copy the link.");
    public string QrAlt => LocFormat.Text(_text, "Notify_Svc_QrAlt", "QR code for the topic; scan it with the ntfy app");

    public string CopyStatus
    {
        get => _copyStatus;
        private set => Set(ref _copyStatus, value);
    }

    /// <summary>The <c>ntfy://</c> link that adds this topic on the ntfy mobile and desktop apps, or
    /// empty until there is a valid topic and a usable server URL. Building it from
    /// <see cref="NtfySender.TryServerUri"/> rather than by string-pasting means a scheme or path on
    /// the server, or a space-padded topic, cannot produce a broken link. A plain-HTTP server is
    /// carried as <c>secure=false</c>.</summary>
    public string Link
    {
        get
        {
            // Reads the saved settings rather than the card fields, so the link reflects whatever
            // values are stored there.
            if (!NtfySender.IsValidTopic(_settings.Ntfy.Topic)
                || !NtfySender.TryServerUri(_settings.Ntfy.Server, out System.Uri? uri))
            {
                return "";
            }

            string host = uri!.IsDefaultPort ? uri.Host : uri.Host + ":" + uri.Port;
            string path = uri.AbsolutePath.TrimEnd('/');
            return "ntfy://" + host + path + "/" + _settings.Ntfy.Topic.Trim()
                + (uri.Scheme == System.Uri.UriSchemeHttp ? "?secure=false" : "");
        }
    }

    /// <summary>
    /// Rebuilds Link on every read.
    /// </summary>
    public bool HasLink => Link.Length > 0;

    /// <summary>The QR rendering of <see cref="Link"/> as a PNG, or <see langword="null"/> when there
    /// is no link.</summary>
    public byte[]? QrPng => HasLink ? _qr(Link) : null;

    private void RaiseLink()
    {
        Raise(nameof(Link));
        Raise(nameof(HasLink));
        Raise(nameof(QrPng));
        CopyLinkCmd.RaiseCanExecuteChanged();
        // Clears any earlier "Link copied" message so it cannot describe an older link.
        CopyStatus = "";
    }

    private void Generate()
    {
        // Puts a freshly generated topic into the field, raises its value, then refreshes the
        // link-derived state.
        TopicField.Value = NtfySender.GenerateTopic();
        TopicField.RaiseValue();
        RaiseLink();
    }

    private void CopyLink()
    {
        // The command can still be run directly while disabled. Without a link or a copy action it
        // does nothing and leaves the status unchanged.
        if (!HasLink || _copy is null)
        {
            return;
        }

        _copy(Link);
        CopyStatus = LocFormat.Text(_text, "Notify_Svc_Copied", "Link copied");
    }
}
