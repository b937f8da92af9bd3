/*
 * Builds, in code, the layout for one card field: a caption, an entry for its value, a toggle
 * button and an error line, stacked vertically. Each control binds by property name to the
 * CardField in its binding context, so the template keeps no state of its own.
 */
using Microsoft.Maui.Controls;
using VALNOTRA.Desktop.ViewModels;

namespace VALNOTRA.Desktop.Pages;

public partial class NotificationsPage : ContentPage
{
    /// <summary>
    /// Each call returns a new template, and its factory builds a fresh set of controls for every
    /// item it renders.
    /// </summary>
    static DataTemplate CardFieldTemplate() => new DataTemplate(() =>
    {
        var label = new Label();
        label.SetBinding(Label.TextProperty, nameof(CardField.Label));

        var entry = new Entry();
        // TwoWay so text typed into the entry is written back into Value.
        entry.SetBinding(Entry.TextProperty, nameof(CardField.Value), BindingMode.TwoWay);
        entry.SetBinding(Entry.IsPasswordProperty, nameof(CardField.IsMasked));
        entry.SetBinding(Entry.PlaceholderProperty, nameof(CardField.Placeholder));
        entry.SetBinding(SemanticProperties.DescriptionProperty, nameof(CardField.Label));

        var toggle = new Button();
        toggle.SetBinding(Button.TextProperty, nameof(CardField.ToggleText));
        toggle.SetBinding(Button.CommandProperty, nameof(CardField.ToggleCmd));
        // The toggle is shown only while IsSecret is true, so fields that are not secret get no
        // button.
        toggle.SetBinding(VisualElement.IsVisibleProperty, nameof(CardField.IsSecret));
        toggle.SetBinding(SemanticProperties.DescriptionProperty, nameof(CardField.ToggleLabel));

        var error = new Label();
        // One way: a Label never writes its Text back, and Error's setter is private (a TwoWay
        // binding to it reports a binding failure).
        error.SetBinding(Label.TextProperty, nameof(CardField.Error));
        error.SetBinding(VisualElement.IsVisibleProperty, nameof(CardField.HasError));

        return new VerticalStackLayout { Children = { label, entry, toggle, error } };
    });
}
