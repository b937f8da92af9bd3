/*
 * Builds a MAUI data template that shows each GhostRow as a horizontal line with its name, status
 * text and a launch button, all bound to that row.
 */
using Microsoft.Maui.Controls;
using VALNOTRA.Desktop.ViewModels;

namespace VALNOTRA.Desktop.Pages;

public partial class SessionsPage
{
    /// <summary>
    /// The lambda runs once per displayed item, so each row gets its own controls.
    /// </summary>
    private static DataTemplate CreateGhostRowTemplate() => new DataTemplate(() =>
    {
        var nameLabel = new Label();
        nameLabel.SetBinding(Label.TextProperty, static (GhostRow row) => row.Name);

        var statusLabel = new Label();
        statusLabel.SetBinding(Label.TextProperty, static (GhostRow row) => row.StatusText);

        var launchButton = new Button();
        launchButton.SetBinding(Button.CommandProperty, static (GhostRow row) => row.LaunchCmd);
        // Passing the row itself lets LaunchCmd know which row was clicked.
        launchButton.SetBinding(Button.CommandParameterProperty, static (GhostRow row) => row);

        return new HorizontalStackLayout
        {
            Children = { nameLabel, statusLabel, launchButton }
        };
    });
}
