/*
 * Renders a bordered text chip whose look comes from paired styles in the application resources.
 * Any change to Text or Kind throws away the old Border and Label and builds new ones, instead of
 * updating them in place.
 */
using VALNOTRA.Desktop.Localization;
using VALNOTRA.Desktop.ViewModels;

namespace VALNOTRA.Desktop.Controls;

/// <summary>
/// 一枚状态标签。外框与文字的样式取自应用资源里成对的 <c>ChipX</c>/<c>ChipTextX</c>
/// 样式，按 <see cref="ChipKind"/> 选对。
/// </summary>
public sealed class StatusChip : ContentView
{
    public static readonly BindableProperty TextProperty = BindableProperty.Create(
        nameof(Text), typeof(string), typeof(StatusChip), "",
        propertyChanged: (b, _, _) => ((StatusChip)b).Build());

    public static readonly BindableProperty KindProperty = BindableProperty.Create(
        nameof(Kind), typeof(ChipKind), typeof(StatusChip), ChipKind.Idle,
        propertyChanged: (b, _, _) => ((StatusChip)b).Build());

    public string Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public ChipKind Kind
    {
        get => (ChipKind)GetValue(KindProperty);
        set => SetValue(KindProperty, value);
    }

    /// <summary>
    /// Builds once at construction, so the chip has content before any property is set.
    /// </summary>
    public StatusChip() => Build();

    private void Build()
    {
        // Idle and any other unmatched Kind fall to the default pair, whose text style key has no
        // suffix.
        var (face, ink) = Kind switch
        {
            ChipKind.Good    => ("ChipGood", "ChipTextGood"),
            ChipKind.Info    => ("ChipInfo", "ChipTextInfo"),
            ChipKind.Warn    => ("ChipWarn", "ChipTextWarn"),
            ChipKind.Bad     => ("ChipBad", "ChipTextBad"),
            ChipKind.Primary => ("ChipPrimary", "ChipTextPrimary"),
            _                => ("ChipIdle", "ChipText"),
        };

        var label = new Label { Text = Text };
        var chip = new Border { Content = label };

        // If there is no current application, or a key is missing or is not a Style, the chip
        // keeps default styling instead of failing.
        if (Application.Current?.Resources is { } res)
        {
            if (res.TryGetValue(face, out var f) && f is Style fs)
                chip.Style = fs;
            if (res.TryGetValue(ink, out var i) && i is Style ls)
                label.Style = ls;
        }

        Content = chip;
    }
}
