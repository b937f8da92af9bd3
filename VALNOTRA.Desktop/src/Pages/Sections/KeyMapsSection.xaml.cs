/*
 * A MAUI content view whose constructor only loads its XAML-defined layout.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace VALNOTRA.Desktop.Pages.Sections;

public partial class KeyMapsSection : ContentView
{
    public KeyMapsSection()
    {
        InitializeComponent();
    }
}
