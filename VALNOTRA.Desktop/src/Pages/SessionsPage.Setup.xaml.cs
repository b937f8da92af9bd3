/*
 * Builds the sessions page around its XAML layout: the constructor binds the view model, registers
 * row templates as page resources, loads the layout and then fills the chrome host. The
 * activity-line template puts a time hint beside detail text, which takes the bad colour through a
 * trigger on the line's Bad value.
 */
using VALNOTRA.Desktop.ViewModels;

namespace VALNOTRA.Desktop.Pages;

public partial class SessionsPage : ContentPage
{
    public SessionsPage(SessionsViewModel viewModel)
    {
        BindingContext = viewModel;
        // The layout's row templates, by the keys it names.
        Resources.Add("CommandRowTemplate", CreateCommandRowTemplate());
        Resources.Add("GhostRowTemplate", CreateGhostRowTemplate());
        Resources.Add("ActivityLineTemplate", CreateActivityLineTemplate());
        InitializeComponent();
        // Runs after InitializeComponent, because ChromeHost comes from the loaded layout.
        ChromeHost.Content = BuildSessionsChrome();
    }

    private DataTemplate CreateActivityLineTemplate()
    {
        // The factory runs for each row created, so the style and colour lookups below happen per
        // row, and a missing key throws at that point.
        return new DataTemplate(() =>
        {
            var grid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Star)
                },
                ColumnSpacing = 8
            };

            var timeLabel = new Label();
            timeLabel.SetBinding(Label.TextProperty, nameof(SessionsViewModel.ActivityLine.Time));
            timeLabel.Style = (Style)FindResource("Hint");
            grid.Children.Add(timeLabel);

            var detailLabel = new Label();
            Grid.SetColumn(detailLabel, 1);
            detailLabel.SetBinding(Label.TextProperty, nameof(SessionsViewModel.ActivityLine.Text));
            detailLabel.Style = (Style)FindResource("RowDetail");

            var badTrigger = new DataTrigger(typeof(Label))
            {
                Binding = new Binding(nameof(SessionsViewModel.ActivityLine.Bad)),
                Value = "True"
            };
            badTrigger.Setters.Add(new Setter
            {
                Property = Label.TextColorProperty,
                Value = FindResource("TkBad")
            });
            detailLabel.Triggers.Add(badTrigger);
            grid.Children.Add(detailLabel);

            return grid;
        });
    }

    private object FindResource(string key)
    {
        if (Resources.TryGetValue(key, out var value))
            return value;
        if (Application.Current?.Resources.TryGetValue(key, out value) == true)
            return value;
        // Reached when neither the page nor the application holds the key, or when there is no
        // current application.
        throw new KeyNotFoundException($"StaticResource not found for key {key}");
    }
}
