using System.Collections.Generic;

namespace VALNOTRA.Desktop.Services;

/// <summary>
/// Popup geometry in logical pixels for the rows built by TrayMenuModel.
/// </summary>
public static class TrayPopupLayout
{
    public const int Width = 300;
    public const int Padding = 6;      // inset above and below the rows
    public const int RowHeight = 40;
    public const int StatusHeight = 36;
    public const int SeparatorHeight = 9;

    public static int HeightOf(TrayEntry e) => e.Kind switch { TrayEntryKind.Status => StatusHeight, TrayEntryKind.Separator => SeparatorHeight, _ => RowHeight };

    /// <summary>Top offset of each entry's row and the total panel height, for any list the model produces.</summary>
    public static (int[] Tops, int TotalHeight) Measure(IReadOnlyList<TrayEntry> entries)
    {
        var tops = new int[entries.Count];
        int y = Padding;
        for (int i = 0; i < entries.Count; i++) { tops[i] = y; y += HeightOf(entries[i]); }
        // Padding sits above the first row and below the last. For example, status, separator and
        // one item give tops 6, 42 and 51, and a total of 97.
        return (tops, y + Padding);
    }

    /// <summary>Which row a click at logical-pixel <paramref name="y"/> lands on, or -1.</summary>
    public static int HitTest(IReadOnlyList<TrayEntry> entries, int y)
    {
        var (tops, _) = Measure(entries);
        // Rows are half-open, so a y on a boundary belongs to the lower row; a y in the padding
        // returns -1.
        for (int i = 0; i < entries.Count; i++) if (y >= tops[i] && y < tops[i] + HeightOf(entries[i])) return i;
        return -1;
    }
}
