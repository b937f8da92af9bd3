using Microsoft.Extensions.Logging;
using Microsoft.Maui.Controls;
using VALNOTRA.Control.Shared;
using VALNOTRA.Desktop.UI.Shell;
using VALNOTRA.Desktop.Services;
using VALNOTRA.Desktop.Shared;
using VALNOTRA.Desktop.ViewModels;

namespace VALNOTRA.Desktop.Pages;

public partial class SettingsPage : ContentPage, ITabPage
{
}
