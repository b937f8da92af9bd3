/*
 * Builds the linking page, then queues startup of a view model built from the handler's services.
 */
using VALNOTRA.Desktop.ViewModels;

namespace VALNOTRA.Desktop.Pages;

public partial class LinkingPage : ContentPage
{
    public LinkingPage()
    {
        InitializeComponent();
        // Handler is read when this queued callback runs, not while the constructor executes.
        MainThread.BeginInvokeOnMainThread(() =>
            TrustedLinksViewModel.From(Handler!.MauiContext!.Services).Start());
    }
}
