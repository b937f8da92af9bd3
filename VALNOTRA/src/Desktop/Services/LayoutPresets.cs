using VALNOTRA.MultiBox.Windows;

namespace VALNOTRA.Desktop.Services;

/// <summary>
/// Canned window-manager layouts (1x2, 2x1, 2x2, 3x3, main+1/2/3 alts, PiP, cascade, …) — the
/// AM/KC layout presets. Each preset is a <see cref="SavedLayout"/> whose slot bounds are FRACTIONAL
/// (see <see cref="SavedLayout.ToWindowLayout"/> for the absolute-pixel conversion against the
/// target work area). Pure/testable: no WPF references.
///
/// <para>The presets are exposed as label-only functions so the UI (LayoutManagerDialog) can render
/// the picker w/o owning a known set of (string, action) entries. <see cref="Labels"/> returns
/// stable display names.</para>
/// </summary>
public static class LayoutPresets
{
    /// <summary>Stable labels (English) used as picker items, and keys for localized display.</summary>
    public const string            OneByOne = "1x1 (full screen)";
    public const string            OneByTwo = "1x2 (side by side)";
    public const string            TwoByOne = "2x1 (stacked)";
    public const string            TwoByTwo = "2x2 (quad)";
    public const string      MainPlusOne = "Main + 1 alt";
    public const string      MainPlusTwo = "Main + 2 alts";
    public const string      MainPlusThree = "Main + 3 alts";
    public const string        ThreeByThree = "3x3 (grid)";
    public const string ThreeColumns = "1x3 (three columns)";
    public const string ThreeRows = "3x1 (three rows)";
    public const string MainPlusBottomTwo = "Main + 2 across the bottom";
    public const string PictureInPicture = "Picture-in-picture (main + 2 thumbnails)";
    public const string Cascade = "Cascade (3 staggered)";
    public const string Empty = "Empty (add regions by hand)";

    /// <summary>Ordered picker items — stable labels; display via <see cref="LabelText"/>.</summary>
    public static IReadOnlyList<string> Labels { get; } =
    [
        OneByOne, OneByTwo, TwoByOne, TwoByTwo, ThreeByThree, ThreeColumns, ThreeRows, MainPlusOne,
        MainPlusTwo, MainPlusThree, MainPlusBottomTwo, PictureInPicture, Cascade, Empty,
    ];

    // Stable label -> localization key.
    private static readonly (string Label, string Key)[] LabelKeys =
    {
        (Empty, "Lay_PresetEmpty"), (OneByOne, "Lay_PresetOneByOne"), (OneByTwo, "Lay_PresetOneByTwo"),
        (TwoByOne, "Lay_PresetTwoByOne"), (TwoByTwo, "Lay_PresetTwoByTwo"), (MainPlusOne, "Lay_PresetMainPlusOne"),
        (MainPlusTwo, "Lay_PresetMainPlusTwo"), (MainPlusThree, "Lay_PresetMainPlusThree"), (ThreeByThree, "Lay_PresetThreeByThree"),
        (ThreeColumns, "Lay_PresetThreeColumns"), (ThreeRows, "Lay_PresetThreeRows"), (MainPlusBottomTwo, "Lay_PresetMainPlusBottomTwo"),
        (PictureInPicture, "Lay_PresetPictureInPicture"), (Cascade, "Lay_PresetCascade"),
    };

    /// <summary>
    /// The preset's user-facing text (the stable label unchanged under the default language). The
    /// picker shows this while the ViewModel resolves the chosen displayed text back to its stable
    /// label by the same translation; an unmapped label is passed through unchanged.
    /// </summary>
    public static string LabelText(string value, Func<string, string> text)
    {
        foreach (var (label, key) in LabelKeys)
            if (label == value) return VALNOTRA.Desktop.Localization.LocFormat.Text(text, key, label);
        return value;
    }

    /// <summary>The preset labels rendered through <paramref name="text"/> for the picker.</summary>
    public static IReadOnlyList<string> LabelsText(Func<string, string> text) =>
        Labels.Select(l => LabelText(l, text)).ToList();

    /// <summary>
    /// Build slots per a preset into <paramref name="layout"/>, REPLACING its slot list. The new
    /// slot count equals the preset's count, so the layout is ready to apply / save.
    /// </summary>
    public static void BuildInto(string label, SavedLayout layout, Func<string, string>? text = null)
    {
        ArgumentNullException.ThrowIfNull(layout);
        // The slot list is emptied before the label is checked, so an unknown label throws with
        // the layout already left with no slots.
        layout.Slots.Clear();

        // A picker label arrives either localized (the ViewModel resolves the displayed text to
        // this same (input, text) translation) or as its stable English form when called
        // standalone: map the localized spelling back to the canonical label so every
        // translation builds the same layout.
        foreach (var (l, _) in LabelKeys)
            if (LabelText(l, text!) == label) { label = l; break; }

        // By this point a localized label has been mapped back to its stable form, so only the
        // constants below match. Any other text reaches the default branch and throws.
        switch (label)
        {
            case Empty:
                return;
            case OneByOne:
                // Only the name is set, so the bounds come from LayoutSlot's own defaults.
                layout.Slots.Add(new LayoutSlot { Name = "Main" });
                return;
            case OneByTwo:
                // The two halves meet exactly at 0.5, so the resolved pixel edges coincide.
                layout.Slots.Add(new LayoutSlot { Name = "Left",  X = 0,    Y = 0, Width = 0.5, Height = 1 });
                layout.Slots.Add(new LayoutSlot { Name = "Right", X = 0.5,  Y = 0, Width = 0.5, Height = 1 });
                return;
            case TwoByOne:
                layout.Slots.Add(new LayoutSlot { Name = "Top",    X = 0, Y = 0,   Width = 1, Height = 0.5 });
                layout.Slots.Add(new LayoutSlot { Name = "Bottom", X = 0, Y = 0.5, Width = 1, Height = 0.5 });
                return;
            case TwoByTwo:
                // Row-major order gives slot 1 (the leader) the top-left cell. The names are
                // zero-based: R0C0, R0C1, R1C0, R1C1.
                for (int r = 0; r < 2; r++)
                    for (int c = 0; c < 2; c++)
                        layout.Slots.Add(new LayoutSlot
                        {
                            Name = $"R{r}C{c}", X = c * 0.5, Y = r * 0.5, Width = 0.5, Height = 0.5,
                        });
                return;
            case ThreeByThree:
                // Only the generated slots are kept. The generator's name, Screen and
                // SwapIntoSlot1 are discarded, and the target keeps its own.
                CopyFrom(layout, LayoutGenerators.Grid(9, 3, "Grid"));
                return;
            case ThreeColumns:
                CopyFrom(layout, LayoutGenerators.Columns(3, "Columns"));
                return;
            case ThreeRows:
                CopyFrom(layout, LayoutGenerators.Rows(3, "Rows"));
                return;
            case MainPlusOne:   MainPlusAlt(layout, 1); return;
            case MainPlusTwo:   MainPlusAlt(layout, 2); return;
            case MainPlusThree: MainPlusAlt(layout, 3); return;
            case MainPlusBottomTwo:
                CopyFrom(layout, LayoutGenerators.MainPlusRow(2, 0.7, "Main+Row"));
                return;
            case PictureInPicture:
                CopyFrom(layout, LayoutGenerators.PictureInPicture(2, 0.2, 0.2, "Picture-in-picture", 1));
                return;
            case Cascade:
                CopyFrom(layout, LayoutGenerators.Cascade(3, 0.6, 0.6, "Cascade"));
                return;
            default:
                throw new ArgumentOutOfRangeException(nameof(label), label, "unknown layout preset");
        }
    }

    /// <summary>
    /// Copy a generated layout's slots into <paramref name="target"/>. Source zorder/style are
    /// preserved because they're meaningful for the LayoutManagerViewModel's reorder UI.
    /// </summary>
    private static void CopyFrom(SavedLayout target, SavedLayout generated)
    {
        // Fresh LayoutSlot objects are added, so the target never holds the generated layout's
        // slot instances.
        foreach (var s in generated.Slots)
            target.Slots.Add(new LayoutSlot
            {
                Name = s.Name, X = s.X, Y = s.Y, Width = s.Width, Height = s.Height,
                ZOrder = s.ZOrder, Style = s.Style,
            });
    }

    /// <summary>
    /// One main window (left, 70% wide, full height) plus N stacked alternate windows along
    /// the right edge — matches the KC "Main + N alts" style.
    /// </summary>
    private static void MainPlusAlt(SavedLayout layout, int altCount)
    {
        // Main spans the left 70%; alts stack on the right 30%.
        layout.Slots.Add(new LayoutSlot { Name = "Main", X = 0, Y = 0, Width = 0.7, Height = 1 });
        // Alts split the right 30% evenly from the top. For altCount = 3, Y is 0, 1/3 and 2/3,
        // each with height 1/3. With altCount = 0 only Main is added. Main is added first, so it
        // is always slot 1.
        for (int i = 0; i < altCount; i++)
            layout.Slots.Add(new LayoutSlot
            {
                Name   = $"Alt {i + 1}",
                X = 0.7,
                Y = (double)i / altCount,
                Width = 0.3,
                Height = 1.0 / altCount,
            });
    }
}
