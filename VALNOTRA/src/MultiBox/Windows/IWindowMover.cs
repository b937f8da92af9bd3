namespace VALNOTRA.MultiBox.Windows;

/// <summary>
/// Single Win32 seam for moving/resizing a top-level window, so the tiling
/// algorithm is unit-testable against a fake without touching User32.
/// </summary>
/// <remarks>
/// Coordinates are absolute virtual-desktop device pixels, top-left origin, y
/// down — the same convention as <see cref="WindowBounds"/>.
/// </remarks>
public interface IWindowMover
{
    /// <summary>Move and resize <paramref name="hwnd"/> to the given absolute rect.</summary>
    /// <returns><c>true</c> when the call reported success; <c>false</c> on failure
    /// (invalid handle, access denied by UIPI/elevation, window since destroyed).</returns>
    bool Move(nint hwnd, int x, int y, int width, int height);
}
