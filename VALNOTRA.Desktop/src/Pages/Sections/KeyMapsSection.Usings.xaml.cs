using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using VALNOTRA.Desktop.Services.Resources;
using VALNOTRA.Desktop.ViewModels;

namespace VALNOTRA.Desktop.Pages.Sections;

public partial class KeyMapsSection : ContentView
{
}
