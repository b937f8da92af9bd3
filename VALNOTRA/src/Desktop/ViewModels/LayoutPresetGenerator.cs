using VALNOTRA.Desktop.Services;

namespace VALNOTRA.Desktop.ViewModels;

/// <summary>The layout editor's one-click presets for a slot count; slots in fractions, slot 1 first.</summary>
public static class LayoutPresetGenerator
{
    /// <summary>A large primary window on the left and the others stacked on the right.</summary>
    public static SavedLayout PrimaryLarge(int count, string name) =>
        LayoutGenerators.MainPlusColumn(Math.Max(1, count) - 1, 0.7, name);

    /// <summary>Equal cells, as many columns as the work area's shape suggests, with no empty column.</summary>
    public static SavedLayout Grid(int count, int width, int height, string name)
    {
        count = Math.Max(1, count);
        var cols = Math.Clamp((int)Math.Ceiling(Math.Sqrt(count * (double)width / Math.Max(1, height))), 1, count);
        while (cols > 1 && (cols - 1) * (int)Math.Ceiling(count / (double)cols) >= count) cols--;
        return LayoutGenerators.Grid(count, cols, name);
    }

    /// <summary>The windows split over the first two screens (the first half on screen 1), each half a
    /// grid; fractions of the area that spans every screen.</summary>
    public static SavedLayout TwoScreens(int count, IReadOnlyList<ScreenInfo> screens, string name)
    {
        count = Math.Max(1, count);
        var layout = new SavedLayout { Name = name, Screen = 0 };
        var all = ScreenCatalog.WorkAreaFor(screens, 0);
        var first = (count + 1) / 2;
        for (var s = 0; s < 2 && s < screens.Count; s++)
        {
            var n = s == 0 ? first : count - first;
            if (n == 0) continue;
            var scr = screens[s];
            foreach (var cell in Grid(n, scr.Width, scr.Height, name).Slots)
                layout.Slots.Add(new LayoutSlot
                {
                    Name = $"S{s + 1} {cell.Name}",
                    X = (scr.X - all.X + cell.X * scr.Width) / all.Width,
                    Y = (scr.Y - all.Y + cell.Y * scr.Height) / all.Height,
                    Width = cell.Width * scr.Width / all.Width,
                    Height = cell.Height * scr.Height / all.Height,
                });
        }
        return layout;
    }

    /// <summary>Replaces <paramref name="to"/>'s slots with fresh copies of <paramref name="from"/>'s.</summary>
    public static void CopySlots(SavedLayout from, SavedLayout to)
    {
        to.Slots.Clear();
        foreach (var s in from.Slots)
            to.Slots.Add(new LayoutSlot
            {
                Name = s.Name, X = s.X, Y = s.Y, Width = s.Width, Height = s.Height, ZOrder = s.ZOrder, Style = s.Style,
            });
    }
}
