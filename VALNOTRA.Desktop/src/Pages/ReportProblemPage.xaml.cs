/*
 * Binds the page to its view model, routes Escape to the close command, removes the page when the
 * view model raises Closed, and starts loading once the page is loaded.
 */
using VALNOTRA.Desktop.Diagnostics.Bundle;
using VALNOTRA.Desktop.Services;
namespace VALNOTRA.Desktop.Pages;

public partial class ReportProblemPage : ContentPage
{
    public ReportProblemPage(ReportProblemViewModel vm)
    {
        InitializeComponent();
        BindingContext = vm;
        KeyboardAccess.CloseOnEscape(this, () =>
        {
            if (vm.CloseCmd.CanExecute(null)) vm.CloseCmd.Execute(null);
        });
        vm.Closed += async (_, _) =>
        {
            try
            {
                // The check stops a repeated Closed from popping some other modal page; any error
                // from the pop is ignored.
                if (Navigation.ModalStack.Contains(this))
                    await Navigation.PopModalAsync();
            }
            catch { }
        };
        Loaded += async (_, _) => await vm.LoadAsync();
    }
}
