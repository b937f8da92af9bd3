using VALNOTRA.Desktop.Services;
using Xunit;

namespace VALNOTRA.Tests;

public sealed class LayoutsTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("ys-lay-").FullName;
    public void Dispose() { try { Directory.Delete(_dir, true); } catch { } }

    [Fact]
    public void Presets_BuildSlotsThatTileTheScreen()
    {
        var l = new SavedLayout { Name = "x" };
        foreach (var label in LayoutPresets.Labels.Where(x => x != LayoutPresets.Empty))
        {
            LayoutPresets.BuildInto(label, l);
            Assert.NotEmpty(l.Slots);
            Assert.All(l.Slots, s => Assert.True(s.X >= 0 && s.Y >= 0 && s.X + s.Width <= 1.0001 && s.Y + s.Height <= 1.0001, label));
        }
        LayoutPresets.BuildInto(LayoutPresets.ThreeByThree, l);
        Assert.Equal(9, l.Slots.Count);
        Assert.Equal((2 / 3.0, 2 / 3.0), (l.Slots[8].X, l.Slots[8].Y));
        LayoutPresets.BuildInto(LayoutPresets.PictureInPicture, l);
        Assert.Equal("Main", l.Slots[0].Name);
        Assert.Equal(1, l.Slots[0].Width);
        // Thumbnails sit on top of the main window, so a click there grabs a thumbnail.
        Assert.Equal("Thumb 1", SlotDragMath.HitTest(l, 0.9, 0.9).Slot!.Name);
        Assert.Throws<ArgumentOutOfRangeException>(() => LayoutPresets.BuildInto("nope", l));

        var grid = LayoutGenerators.Grid(5);            // near-square: 3 columns, 2 rows
        Assert.Equal((1 / 3.0, 0.5), (grid.Slots[4].X, grid.Slots[4].Y));
        var main = LayoutGenerators.MainPlusColumn(2, 0.7, "m");
        Assert.Equal([0.7, 0.7], main.Slots.Skip(1).Select(s => s.X));
    }

    [Fact]
    public void SlotDragMath_HitTestsEdgesAndClampsMoves()
    {
        var l = new SavedLayout();
        LayoutPresets.BuildInto(LayoutPresets.OneByTwo, l);
        var (slot, grab) = SlotDragMath.HitTest(l, 0.495, 0.995);
        Assert.Equal(("Left", SlotGrab.ResizeCorner), (slot!.Name, grab));
        Assert.Equal(SlotGrab.Move, SlotDragMath.HitTest(l, 0.7, 0.5).Grab);

        var right = l.Slots[1];
        SlotDragMath.Apply(right, SlotGrab.Move, 0.5, 0, 0.5, 1, 0.3, -0.2);
        Assert.Equal((0.5, 0.0), (right.X, right.Y));         // pinned inside the screen
        SlotDragMath.Apply(right, SlotGrab.ResizeRight, 0.5, 0, 0.5, 1, -0.9, 0);
        Assert.Equal(SlotDragMath.MinSize, right.Width);
    }

    [Fact]
    public void LayoutStore_SavesAndLoads_AndResolvesPixels()
    {
        var path = Path.Combine(_dir, "layouts.json");
        var store = new LayoutStore(path);
        var l = LayoutGenerators.Columns(3, "Thirds");
        l.Screen = 2; l.SwapIntoSlot1 = true;
        l.Slots[1].Style = LayoutWindowStyle.Borderless; l.Slots[1].ZOrder = 4;
        Assert.True(store.AddLayout(l));
        Assert.False(store.AddLayout(new SavedLayout { Name = "thirds" }));

        var back = new LayoutStore(path).FindLayout("THIRDS")!;
        Assert.Equal((2, true, 3), (back.Screen, back.SwapIntoSlot1, back.Slots.Count));
        Assert.Equal((LayoutWindowStyle.Borderless, 4), (back.Slots[1].Style, back.Slots[1].ZOrder));

        var screens = new[] { new ScreenInfo(1, 0, 0, 1920, 1080, true), new ScreenInfo(2, 1920, 0, 1000, 800, false) };
        var wl = back.ToWindowLayout(ScreenCatalog.WorkAreaFor(screens, back.Screen));
        Assert.Equal([333, 334, 333], wl.Slots.Select(s => s.Bounds.Width));
        Assert.Equal(1920 + 333, wl.Slots[1].Bounds.X);
        Assert.Equal((0, 0, 1920, 1080), ScreenCatalog.WorkAreaFor(screens, 7));
    }
}
