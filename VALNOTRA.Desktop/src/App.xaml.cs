using VALNOTRA.Desktop.Diagnostics;
using VALNOTRA.Desktop.Localization;
using VALNOTRA.Desktop.Services;

namespace VALNOTRA.Desktop;

/// <summary>The MAUI application: the theme (App.xaml) and one window holding <see cref="AppShell"/>.</summary>
public partial class App : Application
{
    public App() => InitializeComponent();

    protected override Window CreateWindow(IActivationState? activationState)
    {
        var window = new Window(new AppShell()) { Title = LocalizationResourceManager.Current["AppShell_GarteTroControl"] };
        KeyboardAccess.Register();
#if WINDOWS
        CloseToTrayHook.Attach(window);
#endif
        // YS_DESKTOP_SWEEP_DIR: the app walks its own pages and exits when done.
        if (SweepDriver.Enabled)
        {
            SweepDriver.Prepare(window);
            SweepDriver.Seed();
            SweepDriver.Start(window);
        }
        return window;
    }
}
