using MauiControls = Microsoft.Maui.Controls;
using VALNOTRA.Desktop.Localization;

namespace VALNOTRA.Desktop.Services;

/// <summary>
/// Pre-launch check for the .NET 10 x64 runtime. The check delegates to the shared
/// <see cref="DotNetRuntimeProbe"/> so it matches what an injected host
/// actually requires. When the runtime is missing, the user is asked to open the
/// download page, re-check, or cancel.
/// </summary>
public static class PreLaunchGate
{
    /// <summary>Optional trace sink.</summary>
    public static Action<string> Trace { get; set; }

    /// <summary>
    /// With Trace unset, tracing does nothing.
    /// </summary>
    static void T(string m) => Trace?.Invoke("preLaunchGate: " + m);

    static string L(string key, string english, params object[] args) =>
        LocFormat.Text(Lookup, key, english, args);

    /// <summary>
    /// The caller reads 0 as first and 1 as second. Any other index, including -1 when no page can
    /// host it, is treated as cancel.
    /// </summary>
    static Task<int> Ask(MauiControls.Page page,
        string title, string message, string first, string second) =>
        Services.MauiDialogService.ShowAsync(page, new Dialogs.ConfirmDialogModel(title, message,
            first, L("Common_Cancel", "Cancel"),
            Dialogs.ConfirmKind.Normal, new[] { second }, false));

    static Task Alert(MauiControls.Page page, string title, string message) =>
        Services.MauiDialogService.ShowAsync(page, new Dialogs.ConfirmDialogModel(title, message,
            L("Common_Close", "Close"), "", Dialogs.ConfirmKind.Normal, null, true));

    static string Lookup(string key) => LocalizationResourceManager.Current[key];

    /// <summary>
    /// True when the runtime probe passes. Otherwise, with a page, asks: open the
    /// download page (launch blocked), re-check, or cancel. Without a page the
    /// launch is blocked with a status message.
    /// </summary>
    public static async Task<bool> EnsureRuntimeAsync(string nativeDllPath,
        Action<string> setStatus, MauiControls.Page page)
    {
        var gate = RuntimeGate.Evaluate(RuntimeProbe, nativeDllPath, null, Lookup);
        T($"runtime check -> Ok={gate.Ok} faulted={gate.CheckFaulted} '{gate.Summary}'");
        if (gate.Ok)
            return true;

        // Without a page no question can be shown, so the launch is blocked outright.
        if (page == null)
        {
            T("runtime missing and headless (no page) - aborting");
            setStatus(L("Gate_BlockedRuntime", "Launch blocked: .NET 10 x64 runtime missing."));
            return false;
        }

        string openDownload = L("Gate_OpenDownload", "Open .NET 10 download page");
        string recheck = L("Gate_Recheck", "Re-check");

        // The question repeats only while Re-check keeps failing. The loop exits true only once
        // the probe passes, and every other choice returns false.
        do
        {
            int choice = await Ask(page, L("Gate_RuntimeQ", "Install the .NET 10 runtime?"),
                L("Gate_RuntimeMissingFmt", "The .NET 10 x64 runtime is missing: {0}", gate.Message),
                openDownload, recheck);
            T($"runtime question choice={choice}");
            // Opening the download page still blocks this launch; the user installs the runtime
            // and launches again.
            if (choice == 0)
            {
                try
                {
                    await Microsoft.Maui.ApplicationModel.Launcher.Default.OpenAsync(
                        new Uri("https://dotnet.microsoft.com/download/dotnet/10.0"));
                }
                catch (Exception ex)
                {
                    T("could not open download page: " + ex.Message);
                    // When no browser can be opened, the URL is shown so it can be copied by hand.
                    await Alert(page, L("Gate_RuntimeTitle", ".NET 10 runtime"),
                        L("Gate_OpenInBrowserFmt", "Open this page in a browser:\n{0}", "https://dotnet.microsoft.com/download/dotnet/10.0"));
                }
                setStatus(L("Gate_BlockedInstall", "Launch blocked: install the .NET 10 x64 runtime, then launch again."));
                return false;
            }
            // Cancel, closing the dialog, or -1 all land here.
            if (choice != 1)
            {
                setStatus(L("Gate_CancelledRuntime", "Launch cancelled (.NET 10 x64 runtime missing)."));
                return false;
            }
            // The new gate also supplies the Message shown if the question repeats.
            gate = RuntimeGate.Evaluate(RuntimeProbe, nativeDllPath, null, Lookup);
            T($"runtime re-check -> Ok={gate.Ok} '{gate.Summary}'");
        }
        while (!gate.Ok);

        return true;
    }

    // The injector's shared probe, settable for tests.
    public static DotNetRuntimeProbe RuntimeProbe { get; set; }
        = DotNetRuntimeProbe.System;

}
