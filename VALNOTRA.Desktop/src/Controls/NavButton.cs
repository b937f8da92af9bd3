namespace VALNOTRA.Desktop.Controls;

/// <summary>
/// A nav-bar button: a plain MAUI <see cref="Button"/> made flat, with no padding and a short
/// fixed height.
/// </summary>
public sealed class NavButton : Button
{
    public NavButton()
    {
        BackgroundColor = Colors.Transparent; // nav items have no chrome
        BorderWidth = 0;
        CornerRadius = 0;
        Padding = new Thickness(0);
        HeightRequest = 32;
        FontSize = 14;
        HorizontalOptions = Microsoft.Maui.Controls.LayoutOptions.Fill;
    }

    /// <summary>
    /// The button <paramref name="step"/> buttons away inside the same row, including buttons in
    /// directly nested layouts. Null at either end, or when this button isn't found in the row.
    /// </summary>
    public NavButton? Neighbour(int step)
    {
        // Expects the row two levels up; the direct parent is the group the button sits in.
        if (Parent?.Parent is not Layout row)
        {
            return null;
        }

        var buttons = new List<NavButton>();
        foreach (var child in row.Children)
        {
            switch (child)
            {
                case NavButton b:
                    buttons.Add(b);
                    break;
                // Only one level of nesting is flattened, in child order, so the order runs left
                // to right with the nested group's buttons in its place.
                case Layout group: // the right side sits in a nested HStack
                    buttons.AddRange(group.Children.OfType<NavButton>());
                    break;
            }
        }

        int own = buttons.IndexOf(this);
        int index = own + step;
        // Returns null both when this button isn't in the list and when the step leaves either
        // end; there's no wrap-around.
        return own >= 0 && index >= 0 && index < buttons.Count ? buttons[index] : null;
    }
}
