/*
 * Sets up the profile page from a ProfileViewModel taken from the binding context, rebuilds its
 * chart at once, and forwards taps to its commands, which do nothing when the context is not that
 * type.
 */
using System;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using VALNOTRA.Desktop.ViewModels;

namespace VALNOTRA.Desktop.Pages;

public partial class ProfilePage : ContentPage
{
    private ProfileViewModel? _vm;

    public ProfilePage()
    {
        InitializeComponent();
        _vm = BindingContext as ProfileViewModel;
        _vm?.RebuildChartCommand.Execute(null);
        // Only an image that already has a source is rotated and pointed at the view model's
        // background.
        if (BgImage is { ImageSource: not null })
        {
            BgImage.Rotation = 90;
            BgImage.Source = ImageSource.FromFile(ProfileViewModel.BackgroundImagePath);
            BgImage.Visibility = ProfileViewModel.BackgroundImageVisibility;
        }

        ChartView.Invalidate();
    }

    /// <summary>
    /// Queues the invalidate through the page dispatcher so the redraw runs on that dispatcher's
    /// thread.
    /// </summary>
    private void OnChartInvalidated(object? sender, InvalidatedEventArgs e) =>
        Dispatcher.Dispatch(() => ChartView.Invalidate());

    private void OnScreenshotTapped(object? sender, EventArgs e) =>
        _vm?.TapScreenshotCommand.Execute(null);

    private void OnSkinTapped(object? sender, EventArgs e) =>
        _vm?.TapSkinCommand.Execute(null);

    private void OnStartRunTapped(object? sender, EventArgs e) =>
        _vm?.StartRunCommand.Execute(null);
}
