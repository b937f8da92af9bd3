/*
 * Loads the page's XAML layout, then binds it to SquadEditViewModel's static Instance property.
 */
using VALNOTRA.Desktop.Models;
using VALNOTRA.Desktop.ViewModels;

namespace VALNOTRA.Desktop.Pages;

public partial class SquadEditPage : ContentPage
{
    public SquadEditPage()
    {
        InitializeComponent();
        BindingContext = SquadEditViewModel.Instance;
    }
}
