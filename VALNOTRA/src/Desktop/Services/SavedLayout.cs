using System.Collections.ObjectModel;
using VALNOTRA.Desktop.Models;
using VALNOTRA.MultiBox.Windows;

namespace VALNOTRA.Desktop.Services;

/// <summary>
/// One named copy of a layout — a NEW model for the window manager. Distinct from the live
/// `LayoutPreset` (a saved geometry + assignment) and `WindowLayout` (the in-memory slot list the
/// MultiBox engine swaps): a <see cref="SavedLayout"/> is what's persisted to
/// <c>%LocalAppData%\YukiSoft\layouts.json</c> and edited in the Layout manager dialog, then
/// converted to a <see cref="WindowLayout"/> with hierarchy/style metadata carried here out-of-band.
///
/// <para><b>Naming.</b> Mirrors AM's `layout_.lFileInfo.lLayouts.r1.l1.Name` / `r1.l1.r1.l1.a` /
/// `r1.l3.a` shape: a layout has a name, a Screen target, a SwapIntoSlot1 flag, and one slot per
/// rectangle. AM stored these as flat sibling nodes (`r1.l1..rN.l1`) plus an index into the parent;
/// we use <c>ObservableCollection&lt;LayoutSlot&gt;</c> directly because (1) WPF data-binding wants
/// observables, (2) AM's r1/r2/r3 hierarchy doesn't map to "sibling rows", and
/// (3) JSON serialisation is straightforward.</para>
///
/// <para><b>Coordinate system.</b> Slot bounds are FRACTIONAL within the target screen's work area,
/// so a layout can be applied to any monitor (or a DPI/resolution change) without re-linearising.
/// <see cref="ToWindowLayout"/> converts to the `WindowBounds` (absolute physical px) the engine
/// arranges these character windows into on the chosen screen.</para>
/// </summary>
public sealed class SavedLayout : ObservableModel
{
    /// <summary>
    /// A null assignment is stored as "", so Name never holds null.
    /// </summary>
    public string Name { get => _name; set => SetProperty(ref _name, value ?? ""); }
    private string _name = "";

    /// <summary>Target screen (1 = primary, 2 = next, …). Mirrors AM's <c>Screen</c> field.</summary>
    public int Screen { get => _screen; set => SetProperty(ref _screen, Math.Max(0, value)); }
    /// <summary>
    /// Screen's setter clamps negative assignments to 0. A new layout targets screen 1 until it is
    /// set.
    /// </summary>
    private int _screen = 1;

    /// <summary>
    /// When true, the layout swaps its first ACTIVE member into slot 1 before arranging — same
    /// semantics as the presets' flag (WindowLayout.SwapInStrict).
    /// </summary>
    public bool SwapIntoSlot1 { get => _swapIntoSlot1; set => SetProperty(ref _swapIntoSlot1, value); }
    private bool _swapIntoSlot1;

    /// <summary>The slots in arrangement order — slot 1 = leader. Editable; persisted to JSON.</summary>
    public ObservableCollection<LayoutSlot> Slots { get; } = new();

    /// <summary>
    /// Build a <see cref="WindowLayout"/> ready for the engine: each fractional slot resolves into
    /// absolute physical bounds against the (already-resolved) work area of the target screen.
    /// Hierarchy/style metadata is NOT carried (WindowLayout deliberately stays small); the caller
    /// reads it from <see cref="Slots"/> when needed (e.g. to reparent windows or apply borderless).
    /// </summary>
    public WindowLayout ToWindowLayout((int X, int Y, int Width, int Height) workArea)
    {
        var window = new WindowLayout(Name ?? "Layout");
        // Both sides are clamped to at least 1, so an empty or inverted work area still gives
        // finite, ordered edges instead of collapsing every slot to one point.
        int waW = Math.Max(1, workArea.Width), waH = Math.Max(1, workArea.Height);
        foreach (var s in Slots)
        {
            // Each edge is rounded on its own and the size is taken from the difference, so
            // neighbouring slots share an exact pixel edge. For example, with a 1000 px width
            // split into thirds, the edges are 0, 333, 667 and 1000, giving widths 333, 334 and
            // 333. Rounding each width separately would give 333 three times and leave a 1 px gap.
            int sx = workArea.X + (int)Math.Round(s.X * waW);
            int ex = workArea.X + (int)Math.Round((s.X + s.Width) * waW);
            int sy = workArea.Y + (int)Math.Round(s.Y * waH);
            int ey = workArea.Y + (int)Math.Round((s.Y + s.Height) * waH);
            // A zero-size or negative slot still yields a 1 px window, never a zero or negative
            // size.
            window.AddSlot(new WindowBounds(sx, sy, Math.Max(1, ex - sx), Math.Max(1, ey - sy)), s.Name);
        }
        return window;
    }

    public override string ToString() => $"{Name} ({Slots.Count} slots)";
}
