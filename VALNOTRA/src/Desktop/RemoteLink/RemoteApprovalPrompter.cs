using VALNOTRA.Desktop.Dialogs;
using VALNOTRA.Desktop.Localization;
using VALNOTRA.Desktop.Services;

namespace VALNOTRA.Desktop.RemoteLink;

/// <summary>
/// One owner of the helper's pending consent ask. Each ask is raised to the window through
/// <see cref="AskRaised"/>; when no window is in front it is also shown as a toast whose click
/// raises the window. Only one ask is open at a time; an overlapping ask is denied.
/// </summary>
public sealed class RemoteApprovalPrompter
{
    private readonly IToastNotifier _toast;
    private readonly Func<Task<bool>> _windowInFront;
    private readonly ShowPopupFn _showPopup;
    private readonly Action _showWindow;
    private readonly Action<string, string> _showExpired;
    private readonly Func<string, string> _text;
    private readonly Func<string, string> _countryName;
    private readonly Func<DateTime> _now;
    private readonly TimeSpan _timeout;
    private bool _open;
    private bool _notified;
    private string? _expiredName;
    private readonly object _gate = new();

    /// <param name="showPopup">(who, deadline, ct) -> the user's answer. Raises the window and marshals to its UI thread; throws OperationCanceledException if the ask is cancelled first.</param>
    /// <param name="showWindow">Raise the helper window (a toast click, or the local dialog's Show button).</param>
    /// <param name="showExpired">(title, body) -> an ordinary follow-up notice; the caller marshals it to the UI thread.</param>
    public RemoteApprovalPrompter(IToastNotifier toast, Func<Task<bool>> windowInFront, ShowPopupFn showPopup,
        Action showWindow, Action<string, string> showExpired, Func<string, string> text, Func<string, string> countryName,
        TimeSpan timeout, Func<DateTime>? now = null)
    {
        _toast = toast; _windowInFront = windowInFront; _showPopup = showPopup;
        _showWindow = showWindow; _showExpired = showExpired; _text = text; _countryName = countryName;
        _timeout = timeout; _now = now ?? (() => DateTime.UtcNow);
    }

    /// <summary>
    /// Notification text, built once and shown verbatim by the toast and by the local dialog: the
    /// user sees the same words whichever surface the ask lands on.
    /// </summary>
    public (string Title, string Body) NotificationText(RemoteAskInfo who) =>
        (T("RemoteLink_AskToastTitle", "A computer asks to connect"),
         T("RemoteLink_AskToastBodyFmt", "{0}, {1}, asks to control your game clients. Click to Allow or Deny.",
             who.Name, CountryText(who.Country)));

    /// <summary>The country part of the sentence; an unlocated peer (empty code) reads as unknown.</summary>
    private string CountryText(string code) =>
        code.Length == 0 ? T("RemoteLink_AskUnknownCountry", "an unknown country") : _countryName(code);

    /// <summary>The ask raised to the window; the window subscribes and shows the prompt. The same text goes out as the notification, so the user sees the same words on either surface.</summary>
    public Action<string, string>? AskRaised { get; set; }

    /// <summary>Whether an ask is currently awaiting an answer.</summary>
    public bool IsOpen
    {
        get { lock (_gate) return _open; }
    }

    /// <summary>
    /// Returns the user's answer; returns false at once for an overlapping ask; throws
    /// OperationCanceledException when ct is cancelled without an answer.
    /// </summary>
    public async Task<bool> AskAsync(RemoteAskInfo who, CancellationToken ct)
    {
        // The deadline is fixed at call time and passed to the popup as an absolute UTC instant.
        var deadline = _now() + _timeout;
        lock (_gate)
        {
            if (_open) return false;   // overlapping ask: deny so a second device cannot substitute for the first
            _open = true;
            _expiredName = null;       // a fresh ask supersedes an earlier expiry
            _notified = false;
        }
        // The finally clears _open on every exit, whether answered, cancelled or thrown, so the
        // next ask is accepted.
        try
        {
            // A failing AskRaised handler must not stop the ask, so its exception is swallowed.
            try { if (AskRaised is { } raised) { var (t, b) = NotificationText(who); raised(t, b); } } catch { }

            bool inFront;
            // A failing front-window check counts as not in front, so the toast is still shown.
            try { inFront = await _windowInFront().ConfigureAwait(false); } catch { inFront = false; }
            if (!inFront)
            {
                var (title, body) = NotificationText(who);
                lock (_gate) _notified = true;            // only a surfaced ask can expire into the friendly notice; an in-window ask denies silently
                try { _toast.Show(title, body, AlertLevel.Warning); } catch { }
            }
            bool answered;
            try { answered = await _showPopup(who, deadline, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { answered = false; }

            // If the wait was cancelled, cancellation wins: no guessed Deny decision is reported afterwards.
            if (!answered && ct.IsCancellationRequested)
            {
                // One second of slack: a cancellation arriving just before the deadline still
                // counts as expiry.
                lock (_gate)
                {
                    // The deadline has (nearly) passed, not a service restart: remember it for OnNotificationActivated.
                    if (_notified && _now() >= deadline - TimeSpan.FromSeconds(1)) _expiredName = who.Name;
                }
                ct.ThrowIfCancellationRequested();
            }

            return answered;
        }
        finally { lock (_gate) _open = false; }
    }

    /// <summary>A toast click: raise the window. If the ask shown as that toast expired unanswered, the click also explains why nothing happened.</summary>
    public void OnNotificationActivated()
    {
        string? expired;
        lock (_gate)
        {
            // Without a toast surfaced since the last ask began, a click does nothing, not even
            // raising the window.
            if (!_notified) return;
            // While an ask is still open the click only raises the window and keeps the state;
            // clearing only once closed makes the expiry notice appear at most once.
            expired = _open ? null : _expiredName;
            if (!_open) { _notified = false; _expiredName = null; }
        }
        // A failure to raise the window is swallowed so the expiry notice is still shown.
        try { _showWindow(); } catch { }
        if (expired is not null)
            _showExpired(T("RemoteLink_AskExpiredTitle", "Connection request expired"),
                T("RemoteLink_AskExpiredFmt", "{0} asked to connect, but nobody answered within {1} seconds, so it was denied. To connect, create a new code.", expired, (int)_timeout.TotalSeconds));
    }

    private string T(string key, string english, params object?[] args) => LocFormat.Text(_text, key, english, args);

    public delegate Task<bool> ShowPopupFn(RemoteAskInfo who, DateTime deadlineUtc, CancellationToken ct);
}
