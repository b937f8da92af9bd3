using VALNOTRA.MultiBox.Windows;

namespace VALNOTRA.Desktop.Services;

/// Seam for the per-slot window-styling pass — the layout engine's
/// <c>StylingTarget</c> (frame restyle via the shell property store, undecorate via
/// <c>WS_CAPTION</c> removal, maximize) and the z-order pass's bring-to-top, behind
/// one style/no-op interface. <c>NativeWindowStyler</c> implements it.
public interface IWindowStyler
{
    /// Apply a slot's style. Returns whether the call reported success — false
    /// counts as a failure (most often auto-tiler-relaunched <c>ObtaNorTile</c>
    /// windows, which Windows' foreground lock blocks the shell store from).
    bool ApplyStyle(nint hwnd, LayoutWindowStyle style, WindowBounds bounds);

    /// Bring a window to the top of the z-order without activating it.
    /// Returns success.
    bool BringToTop(nint hwnd);
}
