using System;

namespace VALNOTRA.Desktop.Services;

/// A rectangle in device pixels (monitor and work-area coordinates are in the same space).
public readonly record struct PxRect(int X, int Y, int Width, int Height)
{
    public int Right => X + Width;
    public int Bottom => Y + Height;
    /// <summary>
    /// Right and Bottom are exclusive, so a point at exactly X + Width is outside.
    /// </summary>
    public bool Contains(int x, int y) => x >= X && x < Right && y >= Y && y < Bottom;
}

/// <summary>
/// Keeps the popup on the monitor, clear of the taskbar, on whichever edge the taskbar sits on.
/// Coordinates are device pixels.
/// </summary>
public static class TrayPopupPlacement
{
    /// <summary>The taskbar edge, inferred from how far the work area is inset on each side.</summary>
    public static TaskbarEdge EdgeOf(PxRect monitor, PxRect work)
    {
        // Each value is how far the work area falls short of the monitor on that side; the taskbar
        // is taken to sit on the largest.
        int bottom = monitor.Bottom - work.Bottom, top = work.Y - monitor.Y,
            left = work.X - monitor.X, right = monitor.Right - work.Right;
        int worst = Math.Max(Math.Max(bottom, top), Math.Max(left, right));
        if (worst <= 0) return TaskbarEdge.Bottom; // auto-hide taskbar or no taskbar: keep the conventional spot
        // On a tie the order is bottom, then top, then left, then right.
        return bottom == worst ? TaskbarEdge.Bottom : top == worst ? TaskbarEdge.Top : left == worst ? TaskbarEdge.Left : TaskbarEdge.Right;
    }

    /// <summary>
    /// Bounds for the popup, which grows away from <paramref name="edge"/>. <paramref name="anchorX"/> and
    /// <paramref name="anchorY"/> are the pointer: a popup summoned at the corner opens beside the cursor rather
    /// than back across the middle of the screen.
    /// </summary>
    public static PxRect Place(int anchorX, int anchorY, int width, int height, PxRect work, TaskbarEdge edge, int gap)
    {
        // Capping the size to the work area keeps each Clamp maximum at or above its minimum;
        // Math.Clamp throws when min exceeds max.
        width = Math.Min(width, work.Width); height = Math.Min(height, work.Height);
        int x, y;
        switch (edge)
        {
            // Centres on the pointer along the taskbar and lets the final clamp pull it back. For
            // example, anchor 1910, width 300 and a work area ending at 1920 gives 1760, clamped
            // to 1620.
            case TaskbarEdge.Top:    y = work.Y + gap;      x = anchorX - width / 2; break;
            case TaskbarEdge.Left:   x = work.X + gap;      y = anchorY - height / 2; break;
            case TaskbarEdge.Right:  x = work.Right - width - gap; y = anchorY - height / 2; break;
            default:                 y = work.Bottom - height - gap; x = anchorX - width / 2; break;
        }
        return new PxRect(Math.Clamp(x, work.X, work.Right - width), Math.Clamp(y, work.Y, work.Bottom - height), width, height);
    }

    /// <summary>
    /// A submenu's bounds: beside the parent on the right, overlapping it by <paramref name="overlap"/>, or on
    /// the left when the right side would spill past the work area. Its top is <paramref name="rowTop"/> less
    /// <paramref name="rowInset"/>, held on-screen.
    /// </summary>
    public static PxRect PlaceSubmenu(PxRect parent, int rowTop, int width, int height, PxRect work, int overlap, int rowInset)
    {
        width = Math.Min(width, work.Width); height = Math.Min(height, work.Height);
        int x = parent.Right - overlap;
        // Flips to the parent's left side, still overlapping by the same amount; the clamp below
        // handles a parent too close to both edges.
        if (x + width > work.Right) x = parent.X - width + overlap;
        x = Math.Clamp(x, work.X, work.Right - width);
        // Raising the top by rowInset lines the submenu's first row up with the parent row that
        // opened it.
        int y = Math.Clamp(rowTop - rowInset, work.Y, work.Bottom - height);
        return new PxRect(x, y, width, height);
    }
}
