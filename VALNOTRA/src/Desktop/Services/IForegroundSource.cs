namespace VALNOTRA.Desktop.Services;

/// Seam for "which top-level window currently has the keyboard focus" — injected
/// so the stale-session monitor's focus-based ping pause is testable. Returns the
/// HWND as an <see cref="nint"/> so the Win32-only core never references
/// <c>System.Windows</c> (<c>IntPtr</c>); <see cref="nint"/> is <c>System.IntPtr</c>,
/// so the <c>new WindowInteropHelper(window).Handle</c> call at the
/// <c>ObtaNor.Window</c> call site is unchanged.
public interface IForegroundSource
{
    /// <summary>The handle of the foreground window, or <c>IntPtr.Zero</c> when there
    /// is none (loading, or a lock/elevation token it can't read). Never throws — an
    /// unreadable window means "not this app", which renders back the healthy UI.</summary>
    nint Foreground();
}
