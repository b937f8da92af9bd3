using System;
using System.Linq;

namespace VALNOTRA.Desktop.Services;

/// <summary>
/// Interactive slot editing, pure math only: hit testing and the move/resize geometry.
/// </summary>
public static class SlotDragMath
{
    /// <summary>Normalized-pixel margin of the corner/edge resize bands.</summary>
    public const double EdgeBand = 0.02;

    /// <summary>
    /// The smallest width or height a resize can leave.
    /// </summary>
    public const double MinSize = 0.04;

    /// <summary>
    /// The slot under a normalized point (editing zones: topmost z wins) and the grab kind from the
    /// edge zones; (null, None) outside every slot.
    /// </summary>
    public static (LayoutSlot? Slot, SlotGrab Grab) HitTest(SavedLayout layout, double nx, double ny)
    {
        // The highest ZOrder is tested first. On a tie, the later slot in the list wins.
        foreach (int i in Enumerable.Range(0, layout.Slots.Count).OrderByDescending(i => layout.Slots[i].ZOrder).ThenByDescending(i => i))
        {
            LayoutSlot s = layout.Slots[i];
            // Edges are inclusive, so a point on a shared border goes to the slot tested first.
            if (nx < s.X || nx > s.X + s.Width || ny < s.Y || ny > s.Y + s.Height) continue;
            // Bands sit only inside the right and bottom edges. Grabbing near the left or top edge
            // moves the slot.
            bool right = nx >= s.X + s.Width - EdgeBand;
            bool bottom = ny >= s.Y + s.Height - EdgeBand;
            return (s, right && bottom ? SlotGrab.ResizeCorner : right ? SlotGrab.ResizeRight :
                bottom ? SlotGrab.ResizeBottom : SlotGrab.Move);
        }
        return (null, SlotGrab.None);
    }

    /// <summary>One interaction delta onto a slot, started from the original rect.</summary>
    public static void Apply(LayoutSlot slot, SlotGrab grab, double x0, double y0,
        double w0, double h0, double dx, double dy)
    {
        // Each call starts from the original rect, so repeated deltas never compound. Math.Clamp
        // throws when min exceeds max, so w0 and h0 must be at most 1, and x0 and y0 at most 1 -
        // MinSize.
        switch (grab)
        {
            case SlotGrab.Move:
                // This keeps the whole slot on screen. With x0 0.5, w0 0.4 and dx 0.2, X is
                // clamped to 0.6.
                slot.X = Math.Clamp(x0 + dx, 0.0, 1.0 - w0);
                slot.Y = Math.Clamp(y0 + dy, 0.0, 1.0 - h0);
                break;
            case SlotGrab.ResizeRight:
                slot.Width = Math.Clamp(w0 + dx, MinSize, 1.0 - x0);
                break;
            case SlotGrab.ResizeBottom:
                slot.Height = Math.Clamp(h0 + dy, MinSize, 1.0 - y0);
                break;
            case SlotGrab.ResizeCorner:
                slot.Width = Math.Clamp(w0 + dx, MinSize, 1.0 - x0);
                slot.Height = Math.Clamp(h0 + dy, MinSize, 1.0 - y0);
                break;
        }
    }
}
