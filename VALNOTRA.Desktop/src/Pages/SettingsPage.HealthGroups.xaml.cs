/*
 * Builds in code the template for one health group: its title above a bindable stack of rows, each
 * row showing status, sentence and an optional fix button.
 */
using VALNOTRA.Desktop.Health;
using VALNOTRA.Desktop.Services;

namespace VALNOTRA.Desktop.Pages;

public partial class SettingsPage : ContentPage, ITabPage
{
    private static DataTemplate CreateHealthGroupTemplate() => new(() =>
    {
        var title = new Label();
        // Typed lambda bindings expect the template's binding context to be a HealthGroup.
        title.SetBinding(Label.TextProperty, static (HealthGroup g) => g.Title);

        var rows = new VerticalStackLayout();
        rows.SetBinding(BindableLayout.ItemsSourceProperty, static (HealthGroup g) => g.Rows);
        // Each row: its status, its sentence, and its fix button where it has one (the page's
        // health fix, handed the row).
        rows.SetValue(BindableLayout.ItemTemplateProperty, new DataTemplate(() =>
        {
            var status = new Label { VerticalOptions = LayoutOptions.Center };
            // A dynamic resource looks the style up by key, so the row follows runtime changes to
            // it.
            status.SetDynamicResource(VisualElement.StyleProperty, "RowStatus");
            status.SetBinding(Label.TextProperty, static (HealthRow r) => r.StatusText);
            var sentence = new Label { VerticalOptions = LayoutOptions.Center };
            sentence.SetDynamicResource(VisualElement.StyleProperty, "RowDetail");
            sentence.SetBinding(Label.TextProperty, static (HealthRow r) => r.Sentence);
            var fix = new Button();
            fix.SetDynamicResource(VisualElement.StyleProperty, "TextLink");
            fix.SetBinding(Button.TextProperty, static (HealthRow r) => r.FixText);
            fix.SetBinding(VisualElement.IsVisibleProperty, static (HealthRow r) => r.HasFix);
            // The row's context is a HealthRow, so the command is found on the nearest ancestor
            // whose binding context is a SettingsViewModel.
            fix.SetBinding(Button.CommandProperty, new Binding("Health.FixCmd",
                source: new RelativeBindingSource(RelativeBindingSourceMode.FindAncestorBindingContext, typeof(ViewModels.SettingsViewModel))));
            fix.SetBinding(Button.CommandParameterProperty, ".");
            // Auto, Star, Auto: status and button take their natural width and the sentence fills
            // the rest.
            var row = new Grid { ColumnDefinitions = new ColumnDefinitionCollection(new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto)), ColumnSpacing = 10, Padding = new Thickness(0, 4) };
            row.Add(status, 0);
            row.Add(sentence, 1);
            row.Add(fix, 2);
            return row;
        }));

        // Each group gets a fresh title-and-rows tree from this factory.
        return new VerticalStackLayout { Children = { title, rows } };
    });
}
