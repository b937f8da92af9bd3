using VALNOTRA.Desktop.Services;
using VALNOTRA.Desktop.ViewModels;

namespace VALNOTRA.Desktop.Pages;

public partial class LaunchPage : ContentPage
{
    public LaunchPage(LaunchViewModel vm)
    {
        InitializeComponent();
        // The layout's hosts take the page's own row templates.
        BindableLayout.SetItemTemplate(SquadList, CreateSquadRowTemplate());
        BindableLayout.SetItemTemplate(RemoteCharacterList, new DataTemplate(new RemoteCharacterRowTemplate { root = this }.LoadDataTemplate));
        BindableLayout.SetItemTemplate(RunningList, new DataTemplate(CreateRunningRow));
        BindingContext = vm;

        // The accelerator does not press the visible button; it invokes the
        // same command, so nothing is ever shown pressed and the command falls
        // silent while it cannot execute.
        KeyboardAccess.Accelerate(this, "N", ctrl: true,
            () => { if (vm.NewSquadCmd.CanExecute(null)) vm.NewSquadCmd.Execute(null); });
        KeyboardAccess.AnnounceOn(vm, () => vm.LinkText, nameof(LaunchViewModel.LinkText));
        // The health line lives on a separate view model, so it gets its own subscription;
        // announcing it through vm would miss its property changes.
        KeyboardAccess.AnnounceOn(vm.Health, () => vm.Health.LineText, nameof(HealthViewModel.LineText));
    }

    /// <summary>
    /// Activate runs on every appearance, not only at construction, so returning to the page
    /// reactivates the view model.
    /// </summary>
    protected override void OnAppearing()
    {
        base.OnAppearing();
        (BindingContext as LaunchViewModel)?.Activate();
    }
}
