using Microsoft.Maui.Controls;
using VALNOTRA.Desktop.Core.Models;
using VALNOTRA.Desktop.Core.Services;

namespace VALNOTRA.Desktop.Pages;

public partial class SquadEditPage : ContentPage
{
    private sealed partial class kb
    {
    }
}
