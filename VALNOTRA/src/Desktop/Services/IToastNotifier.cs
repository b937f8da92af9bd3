using VALNOTRA.Desktop.Dialogs;

namespace VALNOTRA.Desktop.Services;

/// Screen-corner toast for the proactive monitor's alerts. <see
/// cref="WpfToastNotifier"/> is the production renderer — always-on-top, no
/// focus steal, click dispatches to the alert, dismiss acknowledges. <c>level</c>
/// maps to a neutral neutral-bad-warn accent; titles / messages are caller-supplied
/// (the monitor builds a plain-English sentence).
public interface IToastNotifier
{
    /// <summary>Show a toast in the user's chosen corner. Non-focus-stealing,
    /// always-on-top; auto-dismisses unless hovered. <c>level</c> picks the
    /// colour band (Bad red / Warn yellow).</summary>
    void Show(string title, string message, AlertLevel level);
}
