using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using VALNOTRA.Desktop.Localization;
using VALNOTRA.Desktop.Mvvm;
using VALNOTRA.Desktop.Notifications;

namespace VALNOTRA.Desktop.ViewModels;

/// <summary>One attention from the bell's quick list.</summary>
public sealed class BellRowViewModel
{
    internal BellRowViewModel(NotificationHistoryEntry e, Func<string, string>? text)
    {
        // Local clock time, hours and minutes only, formatted invariantly so digits and separator
        // never follow the UI culture.
        Time = e.AtUtc.ToLocalTime().ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture);
        Title = e.Title;
        // The character is appended after a middle dot only when it is not empty.
        Detail = LocFormat.Text(text, AlertRegistry.AppKey(e.App), AlertRegistry.AppEn(e.App))
            + (e.Character.Length == 0 ? "" : " · " + e.Character);
        // Failed comes before priority, and priority before the error word.
        Mark = e.AnyFailed ? LocFormat.Text(text, "Notify_Bell_Failed", "Failed")
            : e.Priority == AlertPriority.Urgent ? LocFormat.Text(text, "Notify_Pri_Urgent", "Urgent")
            : NotificationHistoryEntry.ErrorAlertIds.Contains(e.AlertId)
                ? LocFormat.Text(text, "Notify_Bell_Error", "Error")
                : "";
    }

    public string Time { get; }
    public string Title { get; }
    public string Detail { get; }
    /// <summary>The single word that marks this as an attention rather than news. Empty otherwise.</summary>
    public string Mark { get; }
    public bool HasMark => Mark.Length > 0;
}

/// <summary>
/// The bell beside the voice levels. It shows that something needs looking at and puts the
/// last few of those things one step away; the history page itself is untouched. Opening the
/// list clears the dot, because looking at them is what the dot asks for.
/// </summary>
public sealed class NotificationBellViewModel : ObservableBase
{
    /// <summary>How many of the latest entries the quick list shows.</summary>
    public const int QuickRows = 8;

    private readonly NotificationHistoryStore _history;
    private readonly Func<string, string>? _text;
    private readonly Action<Action>? _post;
    private readonly Action? _openPage;
    private bool _open;

    /// <param name="post">Moves a refresh onto the UI thread. Null runs it where the store raised.</param>
    /// <param name="openPage">Opens the full history page.</param>
    public NotificationBellViewModel(NotificationHistoryStore history, Func<string, string>? text = null,
        Action<Action>? post = null, Action? openPage = null)
    {
        _history = history;
        _text = text;
        _post = post;
        _openPage = openPage;
        Rows = new ObservableCollection<BellRowViewModel>();
        // Toggling goes through IsOpen, so opening from the bell also marks everything read.
        ToggleCmd = new Cmd(() => IsOpen = !IsOpen);
        MarkAllReadCmd = new Cmd(() => _history.MarkAllRead());
        OpenPageCmd = new Cmd(() =>
        {
            // The popup is closed before the page opens, so it does not stay on top of the page.
            IsOpen = false;
            _openPage?.Invoke();
        });
        _history.Changed += () =>
        {
            // Without a poster, the refresh runs on the thread the store raised Changed on.
            if (_post is null) Refresh();
            else _post(Refresh);
        };
        // Fills rows and badge from what the store already holds, before any change arrives.
        Refresh();
    }

    public ObservableCollection<BellRowViewModel> Rows { get; }
    public Cmd ToggleCmd { get; }
    public Cmd MarkAllReadCmd { get; }
    public Cmd OpenPageCmd { get; }

    public int Count => _history.AttentionCount;
    public string Badge => NotificationHistoryStore.Badge(Count);
    public bool HasBadge => Count > 0;
    public bool HasRows => Rows.Count > 0;
    public bool IsEmpty => Rows.Count == 0;

    public string Title => LocFormat.Text(_text, "AppShell_Notifications", "Notifications");
    public string MarkAllReadText => LocFormat.Text(_text, "Notify_Bell_MarkAll", "Mark all read");
    public string OpenPageText => LocFormat.Text(_text, "Notify_Bell_OpenPage", "Open Notifications");
    public string EmptyText => LocFormat.Text(_text, "Notify_Bell_Empty", "No notifications yet");
    public string PopupLabel => LocFormat.Text(_text, "Notify_Bell_Recent", "Recent notifications");

    /// <summary>What a screen reader hears for the bell, count included.</summary>
    public string Label
    {
        get
        {
            // There are three wordings: none gives the plain title, 1 to 9 states the exact count,
            // and 10 or more says more than 9.
            if (Count <= 0) return Title;
            return Count <= 9
                ? LocFormat.Text(_text, "Notify_Bell_LabelCount", "Notifications, {0} need attention", Count)
                : LocFormat.Text(_text, "Notify_Bell_LabelMany", "Notifications, more than 9 need attention");
        }
    }

    public bool IsOpen
    {
        get => _open;
        set
        {
            // Opening the list is looking at it, which is what the dot asks for.
            if (Set(ref _open, value) && value) _history.MarkAllRead();
        }
    }

    public void Refresh()
    {
        // Rows are all built before Clear, so a row that throws leaves the previous list in place.
        // The quick list is the first eight entries in the store's own order.
        var rows = _history.Entries.Take(QuickRows).Select(e => new BellRowViewModel(e, _text)).ToList();
        Rows.Clear();
        foreach (var r in rows) Rows.Add(r);
        // Raised after Rows is refilled, because HasRows and IsEmpty read it.
        Raise(nameof(Count));
        Raise(nameof(Badge));
        Raise(nameof(HasBadge));
        Raise(nameof(Label));
        Raise(nameof(HasRows));
        Raise(nameof(IsEmpty));
    }
}

public static class TrayAttention
{
    /// <summary>
    /// What a tooltip can carry before the system cuts it off anyway.
    /// </summary>
    public const int MaxTooltip = 63;

    /// <summary>
    /// The dot means attentions only: a green "sent" scrolling past is news, not something
    /// the customer said they wanted to know about.
    /// </summary>
    public static bool ShowDot(int count) => count > 0;

    public static string Tooltip(Func<string, string>? text, string appName, int count)
    {
        // With nothing needing attention, the tooltip is the app name alone, still clipped.
        if (count <= 0) return Clip(appName);
        var line = count > 9
            ? LocFormat.Text(text, "Notify_Tray_Many", "{0}: more than 9 alerts need attention", appName)
            : LocFormat.Text(text, "Notify_Tray_Count", "{0}: {1} alerts need attention", appName, count);
        // Clip keeps at most MaxTooltip characters: a 70-character line becomes its first 62 plus
        // an ellipsis, 63 in all.
        return Clip(line);
    }

    // One line, so the last character is the last one spent saying what is going on.
    private static string Clip(string s) => s.Length > MaxTooltip ? s[..(MaxTooltip - 1)] + "…" : s;
}

/// <summary>
/// One send on the history page, understandable at a glance: when, which app, what it
/// said, and how far it got. The three outcomes the store keeps are spelled out per
/// service so "failed" never has to be guessed from the colour.
/// </summary>
public sealed class HistoryRowViewModel : ObservableBase
{
    private readonly Func<string, string>? _text;

    /// <param name="sendAgain">
    /// Runs this send again through the ordinary path.
    /// </param>
    internal HistoryRowViewModel(NotificationHistoryEntry e, Func<string, string>? text,
        Func<string, Task> sendAgain)
    {
        _text = text;
        EntryId = e.EntryId;
        // Month and day without the year, with seconds, formatted invariantly.
        TimeText = e.AtUtc.ToLocalTime().ToString("MM-dd HH:mm:ss",
            System.Globalization.CultureInfo.InvariantCulture);
        AppName = LocFormat.Text(text, AlertRegistry.AppKey(e.App), AlertRegistry.AppEn(e.App));
        Character = e.Character;
        Title = e.Title;
        Body = e.Body;
        PriorityText = PriorityName(text, e.Priority);
        IsUrgent = e.Priority == AlertPriority.Urgent;
        IsFailed = e.AnyFailed;
        // A non-null Suppressed holds the reason the send was held back and is shown in the text.
        SuppressedText = e.Suppressed is null ? "" : LocFormat.Text(text, "Notify_Hist_NotSent", "Not sent: {0}", e.Suppressed);
        Delivery = e.Results.Select(Line).ToList();
        // Fixed at construction, so the command's can-execute never changes for this row.
        CanSendAgain = e.Suppressed is null;
        SendAgainCmd = new Cmd(() => sendAgain(EntryId), () => CanSendAgain);
        SendAgainLabel = LocFormat.Text(text, "Notify_Hist_SendAgainFor", "Send again: {0}", e.Title);
        SendAgainText = LocFormat.Text(text, "Notify_Hist_SendAgain", "Send again");
    }

    public string SendAgainText { get; }

    private string Line(DeliveryResult r)
    {
        // Any service other than Pushover and ntfy is labelled Discord. Service names are not
        // translated.
        var service = r.Service switch
        {
            NotifyService.Pushover => "Pushover",
            NotifyService.Ntfy => "ntfy",
            _ => "Discord"
        };
        // Any outcome other than Sent or Failed is shown as skipped, with its detail.
        return r.Outcome switch
        {
            DeliveryOutcome.Sent => LocFormat.Text(_text, "Notify_Hist_Sent", "{0}: sent", service),
            DeliveryOutcome.Failed => LocFormat.Text(_text, "Notify_Hist_Failed", "{0}: failed ({1})", service, r.Detail),
            _ => LocFormat.Text(_text, "Notify_Hist_Skipped", "{0}: skipped ({1})", service, r.Detail),
        };
    }

    /// <summary>
    /// Everything other than Urgent and High reads as Normal.
    /// </summary>
    internal static string PriorityName(Func<string, string>? text, AlertPriority p) => p switch
    {
        AlertPriority.Urgent => LocFormat.Text(text, "Notify_Pri_Urgent", "Urgent"),
        AlertPriority.High => LocFormat.Text(text, "Notify_Pri_High", "High"),
        _ => LocFormat.Text(text, "Notify_Pri_Normal", "Normal"),
    };

    public string EntryId { get; }
    public string TimeText { get; }
    public string AppName { get; }
    public string Character { get; }
    public string Title { get; }
    public string Body { get; }
    public string PriorityText { get; }
    public bool IsUrgent { get; }
    public bool IsFailed { get; }
    public string SuppressedText { get; }
    public bool HasSuppressed => SuppressedText.Length > 0;
    public IReadOnlyList<string> Delivery { get; }

    /// <summary>
    /// False for a send that was held back and never went out.
    /// </summary>
    public bool CanSendAgain { get; }
    public Cmd SendAgainCmd { get; }
    public string SendAgainLabel { get; }
    /// <summary>
    /// The comma is left out when there is no character.
    /// </summary>
    public string AppAndCharacter => Character.Length == 0 ? AppName : AppName + ", " + Character;
}
