namespace VALNOTRA.Desktop.Services;

/// <summary>
/// User-facing text for the <see cref="LayoutWindowStyle"/> a layout slot gets when its client is
/// moved there (Borderless / Maximized modes for the rearranged window). Stateless function: the
/// stable <see cref="LayoutWindowStyle"/> enum still rides on <see cref="LayoutSlot.Style"/> for
/// the engine to act on, while only the rendered label follows the chosen language.
/// </summary>
public static class LayoutWindowStyleText
{
    /// <summary>The style's user-facing text (its own name unchanged under the default language).</summary>
    public static string Of(LayoutWindowStyle style, Func<string, string> text) => style switch
    {
        LayoutWindowStyle.Normal     => VALNOTRA.Desktop.Localization.LocFormat.Text(text, "Lay_StyleNormal",     "Normal"),
        LayoutWindowStyle.Borderless => VALNOTRA.Desktop.Localization.LocFormat.Text(text, "Lay_StyleBorderless", "Borderless"),
        LayoutWindowStyle.Maximized  => VALNOTRA.Desktop.Localization.LocFormat.Text(text, "Lay_StyleMaximized",  "Maximized"),
        _ => style.ToString(),
    };
}
