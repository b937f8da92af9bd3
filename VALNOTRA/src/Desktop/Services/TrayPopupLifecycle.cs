using System;

namespace VALNOTRA.Desktop.Services;

/// <summary>
/// The lifetime rules of the tray popup, kept apart from the Win32 and WPF
/// code so they can be pinned without a window.
///
/// One question decides three cases: "is a popup operation in flight?". It is
/// true while the model is collected and clicks are delivered, and every
/// close, dismissal, or hide request during that window is deferred rather
/// than carried out. Completion then closes, so an action is never dropped
/// and the popup never disappears under the delivery:
///
/// - race fix: a click that deactivates the popup raises the close request
///   and the deactivation in either order; both must wait for delivery.
/// - disposal fix: the delivery invokes app code that can show a different
///   window; the old finally then closed whatever was foreground, including
///   that window. A deferred close re-checks at completion instead.
/// - Worker-request fix: /popup builds the model off the UI thread, and a
///   close from another thread must never tear down WPF objects mid-build.
/// </summary>
public sealed class TrayPopupLifecycle
{
    int _depth;
    bool _closePending, _recheckPending;

    /// <summary>True while delivery is running or a model is being built.</summary>
    public bool Busy => _depth > 0;

    /// <summary>A close request arrived during the window and is held.</summary>
    public bool ClosePending => _closePending;

    /// <summary>Open the window. Calls nest (the worker build inside a delivery).</summary>
    public void Enter() => _depth++;

    /// <summary>
    /// Close the window. Returns <c>true</c> when a close was deferred and must
    /// be carried out now, because this is the outermost exit.
    /// </summary>
    public bool Leave()
    {
        // Clamped at zero so an unmatched Leave cannot leave a later Enter still reporting not
        // Busy.
        if (_depth > 0) _depth--;
        // Inner Leaves of a nested pair return false; only the outermost one carries out the held
        // close.
        if (_depth == 0 && _closePending)
        {
            _closePending = false;
            // The close supersedes any pending idle re-check, so the re-check cannot fire a second
            // close afterwards.
            _recheckPending = false;
            return true;
        }
        return false;
    }

    /// <summary>
    /// An outside close was requested. <c>true</c> means close now; <c>false</c>
    /// means the request was deferred because an operation is in flight.
    /// </summary>
    public bool RequestClose()
    {
        if (_depth == 0) return true;
        _closePending = true;
        return false;
    }

    /// <summary>
    /// Activation was lost. The window re-checks on the next idle instead of
    /// closing on the spot, so a deactivation caused while the click was being
    /// delivered can never shut the popup before the action lands.
    /// <c>true</c> = close now (outside the window); <c>false</c> = checking.
    /// </summary>
    public bool RequestDeactivate()
    {
        // Outside an operation, a lost activation closes at once and no re-check is scheduled.
        if (_depth == 0) return true;
        _recheckPending = true;
        return false;
    }

    /// <summary>
    /// The idle re-check fired. <c>true</c> only outside the window, pending,
    /// and with no close already held: the caller closes then.
    /// </summary>
    public bool TakeRecheck()
    {
        // A held close wins over the re-check, because Leave will report that close itself.
        if (_depth != 0 || _closePending || !_recheckPending) return false;
        _recheckPending = false;
        return true;
    }

    /// <summary>
    /// After the re-check, dismiss only when the foreground window is neither the
    /// popup nor its open submenu.
    /// </summary>
    public static bool ShouldDismissAfterRecheck(nint foreground, nint main, nint sub) =>
        foreground != main && (sub == nint.Zero || foreground != sub);
}
