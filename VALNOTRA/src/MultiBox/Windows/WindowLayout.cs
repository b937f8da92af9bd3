namespace VALNOTRA.MultiBox.Windows;

/// <summary>An absolute window rectangle: virtual-desktop device pixels, top-left origin, y down.</summary>
public readonly record struct WindowBounds(int X, int Y, int Width, int Height);

/// <summary>One slot of a layout: its position in the layout (0 = leader) and its rectangle.</summary>
public sealed record WindowSlot(int Index, WindowBounds Bounds, string? Name);

/// <summary>The in-memory slot list the engine arranges windows into.</summary>
public sealed class WindowLayout
{
    private readonly List<WindowSlot> _slots = new();

    public WindowLayout(string name) => Name = name;

    public string Name { get; }
    public IReadOnlyList<WindowSlot> Slots => _slots;

    public WindowSlot AddSlot(WindowBounds bounds, string? name = null)
    {
        var slot = new WindowSlot(_slots.Count, bounds, name);
        _slots.Add(slot);
        return slot;
    }
}

/// <summary>One window put on one slot; <see cref="Moved"/> is what the mover reported.</summary>
public sealed record WindowPlacement(WindowSlot Slot, nint Hwnd, WindowBounds Bounds, bool Moved);

/// <summary>Puts windows on a layout's slots through an <see cref="IWindowMover"/>.</summary>
public sealed class LayoutApplier
{
    private readonly IWindowMover _mover;

    public LayoutApplier(IWindowMover mover) => _mover = mover ?? throw new ArgumentNullException(nameof(mover));

    /// <summary>
    /// Handle i goes to slot i. A zero handle leaves its slot empty; handles past the last slot are left where
    /// they are. One placement per window the call tried to move.
    /// </summary>
    public IReadOnlyList<WindowPlacement> ApplyByIndex(WindowLayout layout, IReadOnlyList<nint> handles)
    {
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentNullException.ThrowIfNull(handles);
        var placements = new List<WindowPlacement>();
        for (int i = 0; i < Math.Min(layout.Slots.Count, handles.Count); i++)
        {
            if (handles[i] == IntPtr.Zero) continue;
            var slot = layout.Slots[i];
            var b = slot.Bounds;
            placements.Add(new WindowPlacement(slot, handles[i], b, _mover.Move(handles[i], b.X, b.Y, b.Width, b.Height)));
        }
        return placements;
    }
}
