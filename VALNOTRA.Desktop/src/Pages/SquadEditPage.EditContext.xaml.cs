/*
 * Nests a private sealed partial class with an empty parameterless constructor inside a MAUI
 * ContentPage subclass.
 */
namespace VALNOTRA.Desktop.Pages;

using Microsoft.Maui.Controls;

public partial class SquadEditPage : ContentPage
{
    private sealed partial class EditContext
    {
        /// <summary>
        /// Takes no arguments and runs no setup of its own.
        /// </summary>
        public EditContext()
        {
        }
    }
}
