/*
 * Builds the data template for launch rows: a stage label beside a message entry, laid out
 * horizontally.
 */
namespace VALNOTRA.Desktop.Pages;

using Microsoft.Maui.Controls;
using VALNOTRA.Desktop.Services;

public partial class SquadsPage
{
    private static DataTemplate CreateLaunchTemplate() => new(() =>
    {
        var stage = new Label();
        stage.SetBinding(Label.TextProperty, static (LaunchRow row) => row.StageText);

        var message = new Entry();
        // Two-way binding writes typed text back into the row's Message.
        message.SetBinding(Entry.TextProperty, static (LaunchRow row) => row.Message, BindingMode.TwoWay);

        var layout = new HorizontalStackLayout();
        layout.Children.Add(stage);
        layout.Children.Add(message);
        return layout;
    });
}
