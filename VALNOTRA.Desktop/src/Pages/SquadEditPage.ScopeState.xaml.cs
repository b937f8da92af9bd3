using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using VALNOTRA.Desktop.Controls;
using VALNOTRA.Desktop.Services;
using VALNOTRA.Control.YSSquad.Models;
using VALNOTRA.Control.YSSquad.Services;
using WinColor = Microsoft.UI.Colors;

namespace VALNOTRA.Desktop.Pages;

public partial class SquadEditPage : ContentPage
{
    private sealed partial class ScopeState
    {
    }
}
