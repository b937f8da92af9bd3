using Microsoft.Maui.Controls;
using VALNOTRA.Desktop.Localization;
using VALNOTRA.Desktop.ViewModels;

namespace VALNOTRA.Desktop.Pages;

public partial class LogsPage : ContentPage, Services.ITabPage
{
    /// <summary>
    /// Takes the view model by constructor, so whoever builds the page supplies it; the lifecycle
    /// handlers below reach it only through BindingContext and do nothing if that is replaced with
    /// another type.
    /// </summary>
    public LogsPage(LogsViewModel vm)
    {
        // Must run before the accelerator is registered, because its callback focuses SearchBox,
        // which exists only after the XAML loads.
        InitializeComponent();
        BindingContext = vm;
        // Ctrl/Cmd+F focuses the text search (page-scoped: fires only while logs is the
        // shell's current page, so F never steals a keystroke elsewhere).
        Services.KeyboardAccess.Accelerate(this, "F", true, () => SearchBox.Focus());
    }

    // Visibility drives activation of the view model.
    protected override void OnAppearing()
    {
        // Base runs first, then the view model activates on every appearance, so Activate may be
        // called more than once.
        base.OnAppearing();
        (BindingContext as VALNOTRA.Desktop.ViewModels.LogsViewModel)?.Activate(poll: true);
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        (BindingContext as VALNOTRA.Desktop.ViewModels.LogsViewModel)?.Deactivate();
    }

    // ITabPage: leaving the tab resets the view for the next open.
    public void OnTabLeft()
        => (BindingContext as VALNOTRA.Desktop.ViewModels.LogsViewModel)?.ResetForNextOpen();
}
