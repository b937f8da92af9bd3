using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.Maui;
using Microsoft.Maui.Hosting;
using System;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Foundation;
using Windows.Foundation.Collections;
using VALNOTRA.Desktop.Diagnostics.Crash;
using VALNOTRA.Desktop.Services;
using Velopack;

namespace VALNOTRA.Desktop.WinUI
{
    /// <summary>
    /// Provides application-specific behavior to supplement the default Application class.
    /// </summary>
    public partial class App : MauiWinUIApplication
    {
        public App()
        {
            // Velopack: hand control to Velopack first. After an install or an update the hooks register the app-local
            // WER dumps for this exe; before an uninstall they remove them. Then it continues with the normal launch.
            try
            {
                // Velopack must run before anything else: on install, update and uninstall hook
                // launches it handles the hook and may exit the process before the UI starts.
                VelopackApp.Build()
                    .OnAfterInstallFastCallback(_ => AppLocalDumps.Register())
                    .OnAfterUpdateFastCallback(_ => AppLocalDumps.Register())
                    .OnBeforeUninstallFastCallback(_ => AppLocalDumps.Unregister())
                    .Run();
            }
            catch
            {
                // Velopack bootstrap is best-effort; a failure here must never block startup.
            }

            // CLI front door: the same binary serves the GUI and the automation verbs. If argv named a verb
            // it runs here; with no CLI args this returns and the GUI starts normally.
            CliHost.Bootstrap(Environment.GetCommandLineArgs());
            this.InitializeComponent();

            // Managed crash report for unhandled UI exceptions. Wrapped in its own catch: a capture failure
            // must never become a second fault.
            UnhandledException += (_, e) =>
            {
                // e.Handled is recorded as given; this handler only reports and never changes
                // whether the exception is handled.
                try { DesktopCrashCapture.RecordUi(e.Exception, e.Handled); } catch { }
            };
        }

        protected override MauiApp CreateMauiApp()
        {
            return MauiProgram.CreateMauiApp();
        }
    }
}
