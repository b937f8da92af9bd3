using System.Globalization;
using VALNOTRA.Desktop.Services;

namespace VALNOTRA.Desktop.Controls;

/// <summary>
/// Draws a layout preset as zone rectangles. One renderer serves both the editor canvas and the
/// picker's mini-maps, so the two renderings can't drift apart.
///
/// The chrome is deliberately flat: a violet highlight pair plus a gold selection ring on a dark
/// ground. Zone 1 is the "main" view that every layout carries.
/// </summary>
public sealed class LayoutDiagramDrawable : IDrawable
{
    /// <summary>What zone 1 runs. The editor sets this; the mini-maps leave it empty.</summary>
    public string PrimaryLabel { get; set; } = "";

    public SavedLayout? Layout { get; set; }

    /// <summary>The zone being adjusted, drawn with the selection ring. Editor only.</summary>
    public LayoutSlot? Selected { get; set; }

    /// <summary>Mini-map rendering: slimmer margins and lines, no labels, no ring.</summary>
    public bool Thumbnail { get; set; }

    private static readonly Color Ground   = Color.FromArgb("#0E0D13");
    private static readonly Color Cell     = Color.FromArgb("#231F31");
    private static readonly Color CellLine = Color.FromArgb("#55507A");
    private static readonly Color Main     = Color.FromArgb("#3B3170");
    private static readonly Color Accent   = Color.FromArgb("#9B87F5");
    private static readonly Color Text     = Color.FromArgb("#ECE8FA");
    private static readonly Color Ring     = Color.FromArgb("#F2CB62");

    public void Draw(ICanvas canvas, RectF dirty)
    {
        // Slot coordinates are fractions of the area inside the margin; with a 200-wide canvas and
        // a 10 margin, X 0.5 lands at 10 + 0.5 * 180 = 100.
        float margin = Thumbnail ? 2f : 10f;
        float usableW = dirty.Width - 2f * margin;
        float usableH = dirty.Height - 2f * margin;

        canvas.FillColor = Ground;
        canvas.FillRoundedRectangle(dirty.X, dirty.Y, dirty.Width, dirty.Height, Thumbnail ? 3f : 8f);

        // A missing layout or a canvas narrower than both margins still shows the bare ground,
        // then stops.
        if (Layout is null || usableW <= 0 || usableH <= 0)
        {
            return;
        }

        // Back-to-front by z-order; ties keep row order.
        var order = Enumerable.Range(0, Layout.Slots.Count).OrderBy(i => Layout.Slots[i].ZOrder).ThenBy(i => i);
        foreach (int i in order)
        {
            LayoutSlot slot = Layout.Slots[i];
            float x = margin + (float)slot.X * usableW;
            float y = margin + (float)slot.Y * usableH;

            // The gap lets the ground read between zones.
            float gap = 1f;
            // The 1-pixel floor keeps a zero-width or tiny slot visible instead of giving a
            // negative size.
            float w = Math.Max(1f, (float)slot.Width * usableW - 2 * gap);
            float h = Math.Max(1f, (float)slot.Height * usableH - 2 * gap);
            // Zone 1 is the slot at row 0, whatever its z-order.
            bool isMain = i == 0;

            canvas.FillColor = isMain ? Main : Cell;
            canvas.FillRoundedRectangle(x + gap, y + gap, w, h, Thumbnail ? 1f : 6f);

            // Selection matches with ==, so it rings the slot only if the same instance or an
            // equal value is set.
            bool isSelected = !Thumbnail && slot == Selected;
            canvas.StrokeColor = isSelected ? Ring : isMain ? Accent : CellLine;
            canvas.StrokeSize = isSelected ? 3f : isMain ? 2f : 1f;
            // Mini-maps fill the zone again in the line colour instead of stroking, so the stroke
            // settings above go unused there.
            if (Thumbnail)
            {
                canvas.FillColor = isMain ? Accent : CellLine;
                canvas.FillRoundedRectangle(x + gap, y + gap, w, h, 1f);
            }
            else
            {
                canvas.DrawRoundedRectangle(x + gap, y + gap, w, h, 6f);
                canvas.FontColor = Text;
                canvas.FontSize = isMain ? 15f : 13f;
                // The number comes from row position, so it stays fixed when z-order changes the
                // drawing order.
                string label = (i + 1).ToString(CultureInfo.InvariantCulture) + (isMain && PrimaryLabel.Length > 0 ? $" {PrimaryLabel}" : "");
                canvas.DrawString(label, x + gap, y + gap, w, h, HorizontalAlignment.Center, VerticalAlignment.Center);
            }
        }
    }
}

/// <summary>The picker's mini-maps: same renderer, thumbnail rendering.</summary>
public sealed class LayoutThumbConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        new LayoutDiagramDrawable { Layout = value as SavedLayout, Thumbnail = true };

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => null;
}
