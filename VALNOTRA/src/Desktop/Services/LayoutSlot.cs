using VALNOTRA.Desktop.Models;

namespace VALNOTRA.Desktop.Services;

/// <summary>One rectangle of a <see cref="SavedLayout"/>, in fractions of the screen's work area
/// (the default covers it all).</summary>
public sealed class LayoutSlot : ObservableModel
{
    private string _name = "";
    private double _x, _y, _width = 1, _height = 1;
    private int _zOrder;
    private LayoutWindowStyle _style;

    public string Name { get => _name; set => SetProperty(ref _name, value ?? ""); }
    public double X { get => _x; set => SetProperty(ref _x, value); }
    public double Y { get => _y; set => SetProperty(ref _y, value); }
    public double Width { get => _width; set => SetProperty(ref _width, value); }
    public double Height { get => _height; set => SetProperty(ref _height, value); }
    /// <summary>Stacking order: higher is on top.</summary>
    public int ZOrder { get => _zOrder; set => SetProperty(ref _zOrder, value); }
    public LayoutWindowStyle Style { get => _style; set => SetProperty(ref _style, value); }
}

/// <summary>Generated layouts, slots in fractions of the work area, slot 1 first.</summary>
public static class LayoutGenerators
{
    /// <summary><paramref name="count"/> equal cells, row by row; <paramref name="cols"/> 0 picks a
    /// near-square grid.</summary>
    public static SavedLayout Grid(int count, int cols = 0, string name = "Grid")
    {
        count = Math.Max(1, count);
        cols = cols > 0 ? cols : (int)Math.Ceiling(Math.Sqrt(count));
        int rows = (count + cols - 1) / cols;
        var layout = new SavedLayout { Name = name };
        for (int i = 0; i < count; i++)
        {
            int r = i / cols, c = i % cols;
            layout.Slots.Add(new LayoutSlot
            {
                Name = $"R{r}C{c}", X = (double)c / cols, Y = (double)r / rows, Width = 1.0 / cols, Height = 1.0 / rows,
            });
        }
        return layout;
    }

    public static SavedLayout Rows(int count, string name = "Rows")
    {
        count = Math.Max(1, count);
        var layout = new SavedLayout { Name = name };
        for (int i = 0; i < count; i++)
            layout.Slots.Add(new LayoutSlot { Name = $"Row {i + 1}", Y = (double)i / count, Height = 1.0 / count });
        return layout;
    }

    public static SavedLayout Columns(int count, string name = "Columns")
    {
        count = Math.Max(1, count);
        var layout = new SavedLayout { Name = name };
        for (int i = 0; i < count; i++)
            layout.Slots.Add(new LayoutSlot { Name = $"Column {i + 1}", X = (double)i / count, Width = 1.0 / count });
        return layout;
    }

    /// <summary>A main window on top (<paramref name="mainShare"/> of the height) and
    /// <paramref name="others"/> side by side below it.</summary>
    public static SavedLayout MainPlusRow(int others, double mainShare, string name)
    {
        var layout = new SavedLayout { Name = name };
        layout.Slots.Add(new LayoutSlot { Name = "Main", Height = others > 0 ? mainShare : 1 });
        for (int i = 0; i < others; i++)
            layout.Slots.Add(new LayoutSlot
            {
                Name = $"Alt {i + 1}", X = (double)i / others, Y = mainShare, Width = 1.0 / others, Height = 1 - mainShare,
            });
        return layout;
    }

    /// <summary>A main window on the left (<paramref name="mainShare"/> of the width) and
    /// <paramref name="others"/> stacked on the right.</summary>
    public static SavedLayout MainPlusColumn(int others, double mainShare, string name)
    {
        var layout = new SavedLayout { Name = name };
        layout.Slots.Add(new LayoutSlot { Name = "Main", Width = others > 0 ? mainShare : 1 });
        for (int i = 0; i < others; i++)
            layout.Slots.Add(new LayoutSlot
            {
                Name = $"Alt {i + 1}", X = mainShare, Y = (double)i / others, Width = 1 - mainShare, Height = 1.0 / others,
            });
        return layout;
    }

    /// <summary>The main window fills the screen (slot <paramref name="main"/>, 1-based); the
    /// <paramref name="thumbs"/> thumbnails of <paramref name="width"/> x <paramref name="height"/>
    /// sit on top of it along the bottom-right corner, right to left.</summary>
    public static SavedLayout PictureInPicture(int thumbs, double width, double height, string name, int main = 1)
    {
        var layout = new SavedLayout { Name = name };
        var thumbSlots = Enumerable.Range(0, Math.Max(0, thumbs)).Select(i => new LayoutSlot
        {
            Name = $"Thumb {i + 1}", X = Math.Max(0, 1 - width * (i + 1)), Y = 1 - height, Width = width, Height = height, ZOrder = 1,
        }).ToList();
        thumbSlots.Insert(Math.Clamp(main - 1, 0, thumbSlots.Count), new LayoutSlot { Name = "Main" });
        foreach (var s in thumbSlots) layout.Slots.Add(s);
        return layout;
    }

    /// <summary><paramref name="count"/> windows of <paramref name="width"/> x <paramref name="height"/>
    /// staggered from the top-left to the bottom-right corner, each on top of the one before.</summary>
    public static SavedLayout Cascade(int count, double width, double height, string name)
    {
        count = Math.Max(1, count);
        var layout = new SavedLayout { Name = name };
        double stepX = count > 1 ? (1 - width) / (count - 1) : 0, stepY = count > 1 ? (1 - height) / (count - 1) : 0;
        for (int i = 0; i < count; i++)
            layout.Slots.Add(new LayoutSlot
            {
                Name = $"Window {i + 1}", X = stepX * i, Y = stepY * i, Width = width, Height = height, ZOrder = i,
            });
        return layout;
    }
}
