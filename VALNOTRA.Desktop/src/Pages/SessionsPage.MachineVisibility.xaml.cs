using Microsoft.Maui.Controls;

namespace VALNOTRA.Desktop.Pages;

public partial class SessionsPage : ContentPage
{
    sealed partial class MachineVisibilityService { }
}
