/*
 * Constructs the page only by loading the content its XAML markup defines.
 */
using VALNOTRA.Desktop.ViewModels;

namespace VALNOTRA.Desktop.Pages;

public partial class SquadsPage : ContentPage
{
    public SquadsPage() => InitializeComponent();
}
