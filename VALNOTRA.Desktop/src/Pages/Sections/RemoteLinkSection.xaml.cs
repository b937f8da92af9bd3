/*
 * A MAUI content view whose constructor only loads its XAML-built layout.
 */
using Microsoft.Maui.Controls;

namespace VALNOTRA.Desktop.Pages.Sections;

public partial class RemoteLinkSection : ContentView
{
    public RemoteLinkSection()
    {
        InitializeComponent();
    }
}
