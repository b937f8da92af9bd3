using MauiControls = Microsoft.Maui.Controls;
using VALNOTRA.Desktop.Localization;
using VALNOTRA.Desktop.ReleaseNotes;

namespace VALNOTRA.Desktop.Services;

/// <summary>
/// The one way to put the release notes dialog on screen.
/// </summary>
public static class ReleaseNotesLauncher
{
    // A book without notes has nothing to show: opening an empty modal would be a
    // click that does nothing.
    public static async Task OpenAsync(MauiControls.Page host, ReleaseNotesBook book)
    {
        if (!book.HasNotes)
            return;
        var vm = new ReleaseNotesViewModel(
            book, k => LocalizationResourceManager.Current[k], null);
        // Pushed directly rather than through the shared question queue. host must not be null,
        // and the task completes once the page is pushed, not when it closes.
        await host.Navigation.PushModalAsync(new Pages.ReleaseNotesPage(vm));
    }
}
