/*
 * Binds the squads page to a LaunchViewModel, gives its three lists their row templates, maps
 * Ctrl+N to creating a squad, and reactivates the view model whenever the page appears.
 */
using VALNOTRA.Desktop.ViewModels;

namespace VALNOTRA.Desktop.Pages;

public partial class SquadsPage : ContentPage
{
    public SquadsPage(LaunchViewModel vm)
    {
        InitializeComponent();
        // The layout's hosts take the page's own row templates (a remote squad's tap launches it there).
        BindableLayout.SetItemTemplate(SquadList, new DataTemplate(new SquadRowTemplate().LoadDataTemplate));
        BindableLayout.SetItemTemplate(RemoteSquadList, CreateRemoteSquadRowTemplate(vm.LaunchRemoteSquadCmd));
        BindableLayout.SetItemTemplate(LaunchRowList, CreateLaunchTemplate());
        BindingContext = vm;
        // The shortcut checks CanExecute first, so Ctrl+N does nothing while the new-squad command
        // is disabled.
        VALNOTRA.Desktop.Services.KeyboardAccess.Accelerate(this, "N", ctrl: true,
            () => { if (vm.NewSquadCmd.CanExecute(null)) vm.NewSquadCmd.Execute(null); });
    }

    protected override void OnAppearing()
    {
        // Activate is skipped if the BindingContext is no longer a LaunchViewModel.
        base.OnAppearing();
        (BindingContext as LaunchViewModel)?.Activate();
    }
}
