/*
 * Settings page that binds four view models to its sections: the main settings model drives the
 * page, while the hotkeys, key-map and remote sections each bind to their own model and reload
 * when the selected section changes or the page appears again.
 */
using VALNOTRA.Desktop.Services;
using VALNOTRA.Desktop.ViewModels;

namespace VALNOTRA.Desktop.Pages;

public partial class SettingsPage : ContentPage, ITabPage
{
    readonly BindManagerViewModel _binds;
    readonly KeyMapsViewModel _keyMaps;
    readonly RemoteLinkViewModel _remote;

    public SettingsPage(SettingsViewModel vm, BindManagerViewModel binds,
        KeyMapsViewModel keyMaps, RemoteLinkViewModel remote)
    {
        // The layout's row templates, by the keys it names.
        Resources.Add("HealthGroupTemplate", CreateHealthGroupTemplate());
        Resources.Add("SentRowTemplate", CreateSentRowTemplate());
        // Runs after the templates are added, so that key lookups made while the layout loads can
        // find them.
        InitializeComponent();
        PinsHost.Content = BuildPinSection();
        AboutHost.Content = BuildAboutSection();
        _binds = binds;
        _keyMaps = keyMaps;
        _remote = remote;
        BindingContext = vm;
        HotkeysHost.BindingContext = binds;
        KeyMapsHost.BindingContext = keyMaps;
        RemoteSection.BindingContext = remote;
        vm.SectionChanged += OnSectionChanged;
    }

    /// <summary>
    /// Only these three section ids cause a reload; any other id does nothing.
    /// </summary>
    void OnSectionChanged(string id)
    {
        if (id == "hotkeys") _binds.Reload();
        else if (id == "keymaps") _keyMaps.Reload();
        else if (id == "remote") _remote.OnChanged();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        if (BindingContext is not SettingsViewModel vm) return;
        vm.ShowPendingSection();
        // Deferred through the dispatcher so the refresh runs after the pending section has been
        // shown.
        Dispatcher.Dispatch(() =>
        {
            vm.RefreshShown();
            // Refreshes the remote model on every appearance, skipping the call when the remote
            // section is shown because OnSectionChanged already makes it.
            if (vm.Section != "remote") _remote.OnChanged();
            OnSectionChanged(vm.Section);
        });
    }

    async void OnReleaseNotesClicked(object sender, EventArgs e)
    {
        if (BindingContext is not SettingsViewModel { ReleaseNotes: var notes })
            return;
        await ReleaseNotesLauncher.OpenAsync(this, notes);
    }

    /// <summary>
    /// Lets the view model reset itself before the tab is opened again.
    /// </summary>
    public void OnTabLeft() =>
        (BindingContext as SettingsViewModel)?.ResetForNextOpen();

}
