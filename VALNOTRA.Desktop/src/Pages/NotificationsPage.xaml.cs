/*
 * Sets up the Notifications page, placing code-built Services and Manage tabs into their hosts and
 * binding the shared view model. While the history view is active, each scroll event toggles the
 * back-to-top button and asks for the next page near the bottom. The QR image follows the services
 * view model's QrPng.
 */
using System.ComponentModel;
using System.IO;
using VALNOTRA.Desktop.ViewModels;

namespace VALNOTRA.Desktop.Pages;

// The Notifications tab. Infinite scroll: when near the bottom of the
// history, load the next page.
public partial class NotificationsPage : ContentPage
{
    private const double LoadMoreThreshold = 600;
    private const double BackToTopAfter = 500;

    public NotificationsPage(NotificationsViewModel vm)
    {
        // The layout's row template, by the key it names.
        Resources.Add("HistoryRowTemplate", CreateHistoryRowTemplate());
        InitializeComponent();
        ServicesHost.Content = BuildServicesTab();
        ManageHost.Content = BuildManageAlertsTab();
        BindingContext = vm;
        // The handler catches later QR changes, and the direct ShowQr call shows the current one.
        vm.Services.PropertyChanged += OnServicesChanged;
        ShowQr(vm.Services);
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        if (BindingContext is NotificationsViewModel vm && vm.IsHistory)
            vm.History.OnShown();
    }

    private void OnPageScrolled(object? sender, ScrolledEventArgs e)
    {
        if (BindingContext is not NotificationsViewModel vm || !vm.IsHistory)
        {
            BackToTop.IsVisible = false;
            return;
        }

        BackToTop.IsVisible = e.ScrollY > BackToTopAfter;

        // Example: content 3000, scrolled to 2000, viewport 800 leaves 200 below, which is under
        // 600, so the next page is requested.
        var remaining = PageScroll.ContentSize.Height - (e.ScrollY + PageScroll.Height);
        if (remaining < LoadMoreThreshold)
            vm.History.LoadMoreCmd.Execute(null);
    }

    private async void OnBackToTop(object? sender, EventArgs e)
    {
        await PageScroll.ScrollToAsync(0, 0, animated: true);
        BackToTop.IsVisible = false;
    }

    // Show the new QR whenever the services tab replaces it.
    private void OnServicesChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ServicesTabViewModel.QrPng) && sender is ServicesTabViewModel s)
            ShowQr(s);
    }

    /// <summary>
    /// The factory builds a fresh stream over the bytes, and a missing QrPng clears the image.
    /// </summary>
    private void ShowQr(ServicesTabViewModel s) =>
        QrImage.Source = s.QrPng is { } png
            ? ImageSource.FromStream(() => new MemoryStream(png))
            : null;
}
