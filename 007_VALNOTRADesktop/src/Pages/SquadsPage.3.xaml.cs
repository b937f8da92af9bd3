using Microsoft.Maui.Controls;
using VALNOTRA.Desktop.ViewModels;

namespace VALNOTRA.Desktop.Pages;

public partial class SquadsPage : ContentPage
{
}
