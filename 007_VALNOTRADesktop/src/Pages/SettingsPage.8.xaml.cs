using VALNOTRA.Desktop.Health;
using VALNOTRA.Desktop.Services;

namespace VALNOTRA.Desktop.Pages;

public partial class SettingsPage : ContentPage, ITabPage
{
    /// <summary>
    /// Each call of the factory builds a fresh title label and row stack, so every group keeps its
    /// own controls.
    /// </summary>
    private static DataTemplate CreateHealthGroupTemplate() => new(() =>
    {
        var title = new Label();
        title.SetBinding(Label.TextProperty, static (HealthGroup g) => g.Title);

        var rows = new VerticalStackLayout();
        // Rows gets no item template here, so each row is shown as its raw content.
        rows.SetBinding(BindableLayout.ItemsSourceProperty, static (HealthGroup g) => g.Rows);

        return new VerticalStackLayout { Children = { title, rows } };
    });
}
