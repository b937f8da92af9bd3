using VALNOTRA.Desktop.Localization;
using VALNOTRA.Desktop.Mvvm;
using VALNOTRA.Desktop.ViewModels;
using Microsoft.Maui.Controls;

#if WINDOWS
namespace VALNOTRA.Desktop.Pages.Sections;

public partial class RemoteLinkSection : ContentView
{
    public RemoteLinkSection()
    {
        InitializeComponent();
    }
}
#endif
