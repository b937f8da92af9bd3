namespace VALNOTRA.Desktop.Services;

/// Seam for raising the managed game window — <see cref="NativeWindowFocuser"/> is the
/// real (P/Invoke bringing an HWND to the foreground), tests stub it.
public interface IWindowFocuser
{
    /// Bring <paramref name="hwnd"/> to the foreground. Returns false on failure
    /// (most often Windows' foreground-lock refusing an unprivileged caller — see
    /// <see cref="NativeWindowFocuser"/>), which the dashboard surfaces as a banner.
    bool Focus(nint hwnd);
}
