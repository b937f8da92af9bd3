using VALNOTRA.Desktop.Mvvm;
using VALNOTRA.Desktop.Services;
using VALNOTRA.Desktop.ViewModels;

namespace VALNOTRA.Desktop.Pages;

/// <summary>Full-page squad editor: name, arrangement (1..n characters) and default layout.</summary>
public partial class SquadEditPage : ContentPage
{
    public SquadEditPage(SquadEditViewModel vm)
    {
        InitializeComponent();
        BindableLayout.SetItemTemplate(MemberList, new DataTemplate(new MemberRowTemplate { root = this }.LoadDataTemplate));
        BindingContext = vm;
        KeyboardAccess.Accelerate(this, "S", ctrl: true, () =>
        {
            // CanExecute is checked first because the shortcut fires regardless of the save
            // button's enabled state.
            if (vm.SaveCmd.CanExecute(null)) vm.SaveCmd.Execute(null);
        });
        KeyboardAccess.Accelerate(this, "Escape", ctrl: false, () =>
        {
            if (vm.CancelCmd.CanExecute(null)) vm.CancelCmd.Execute(null);
        });
    }

    protected override bool OnBackButtonPressed()
    {
        // Only a cancel that can run takes over the back button; otherwise the base handling runs,
        // so a cancel that is unavailable never leaves the user stuck on the page.
        if (BindingContext is SquadEditViewModel vm && vm.CancelCmd.CanExecute(null))
        {
            vm.CancelCmd.Execute(null);
            return true;
        }
        return base.OnBackButtonPressed();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Taken once per choice, so a squad chosen elsewhere is loaded when the page opens, and a
        // form or dialog closing over the page does not reload it over unsaved edits.
        string? squad = LaunchViewModel.PendingEditSquad;
        LaunchViewModel.PendingEditSquad = null;
        if (squad != null) (BindingContext as SquadEditViewModel)?.Load(squad);
    }
}
