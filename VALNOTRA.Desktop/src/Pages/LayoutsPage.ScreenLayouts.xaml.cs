/*
 * Builds the layouts page: the constructor loads the XAML, puts the given preview and window
 * controls into their hosts, and queues the choice of the active configuration on the dispatcher.
 * A static helper builds a radio-button template for screen options.
 */
using VALNOTRA.Desktop.Controls;
using VALNOTRA.Desktop.Helpers;
using VALNOTRA.Desktop.ViewModels;

namespace VALNOTRA.Desktop.Pages;

public partial class LayoutsPage : ContentPage
{
    public LayoutsPage(
        ScreenLayoutsViewModel instance,
        ViewportController preview,
        WindowController other,
        IUiDispatcher dispatcher)
    {
        ViewModel = instance;
        InitializeComponent();
        // PreviewHost and OtherWindowsHost are created by InitializeComponent, so they can only be
        // filled after it.
        PreviewHost.Children.Add(preview);
        OtherWindowsHost.Children.Add(other);
        PreviewController = preview;
        dispatcher.Run(() =>
                       {
                           // Takes the first configuration marked active, or null if none is.
                           instance.ActiveConfiguration = instance.Configurations
                               .FirstOrDefault(x => x.IsActive);
                       });
    }

    private static DataTemplate CreateScreenOptionTemplate() =>
        new(() =>
            {
                var option = new RadioButton();
                option.SetBinding(RadioButton.ContentProperty, static (ScreenOption screen) => screen.Display);
                option.SetBinding(RadioButton.ValueProperty, static (ScreenOption screen) => screen);
                // Two-way, so checking a button writes IsSelected back to its ScreenOption.
                option.SetBinding(RadioButton.IsCheckedProperty, static (ScreenOption screen) => screen.IsSelected, BindingMode.TwoWay);
                return option;
            });
}
