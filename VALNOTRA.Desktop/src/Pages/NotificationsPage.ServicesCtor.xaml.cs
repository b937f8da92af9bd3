/*
 * Creates the notifications page and binds it to a view model resolved from App.Services.
 */
using VALNOTRA.Desktop.ViewModels;

namespace VALNOTRA.Desktop.Pages;

public partial class NotificationsPage : ContentPage
{
    public NotificationsPage()
    {
        InitializeComponent();

        // GetRequiredService throws if NotificationsViewModel is not registered, instead of
        // leaving the binding null.
        BindingContext = App.Services.GetRequiredService<NotificationsViewModel>();
    }
}
