/*
 * MAUI page bound to an injected onboarding view model, which it activates every time the page
 * appears.
 */
using Microsoft.Maui.Controls;
using VALNOTRA.Desktop.ViewModels;

namespace VALNOTRA.Desktop.Pages;

public partial class OnboardingPage : ContentPage
{
    public OnboardingPage(OnboardingViewModel vm)
    {
        InitializeComponent();
        BindingContext = vm;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Activation is skipped if the binding context has been replaced by another type.
        if (BindingContext is OnboardingViewModel vm) vm.Activate();
    }
}
