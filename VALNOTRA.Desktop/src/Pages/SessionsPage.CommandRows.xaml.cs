/*
 * Builds a template that shows each command row as a button whose text, command and parameter are
 * bound to that row.
 */
using Microsoft.Maui.Controls;
using VALNOTRA.Desktop.ViewModels;

namespace VALNOTRA.Desktop.Pages;

public partial class SessionsPage : ContentPage
{
    private static DataTemplate CreateCommandRowTemplate() =>
        new(() =>
        {
            var button = new Button();
            button.SetBinding(Button.TextProperty, nameof(CommandRow.Label));
            button.SetBinding(Button.CommandProperty, nameof(CommandRow.SendCmd));
            // The "." path binds the row object itself, so the command receives the whole row.
            button.SetBinding(Button.CommandParameterProperty, ".");
            return button;
        });
}
