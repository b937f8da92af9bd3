using Microsoft.Maui.ApplicationModel;
using VALNOTRA.Desktop.Ic;
using VALNOTRA.Desktop.Localization;
using VALNOTRA.Desktop.Services;
using VALNOTRA.Desktop.ViewModels;

namespace VALNOTRA.Desktop.Pages;

/// <summary>
/// Home page that houses the embedded Instance Controller web page. When no
/// IC page can be loaded (no payload install), it falls back to a neutral
/// "no add-in installed" prompt with a link to the Advanced settings page.
/// </summary>
public partial class InstanceControllerPage : ContentPage
{
    private readonly GameInstanceService _svc;
    private IReadOnlyList<string> _scripts = Array.Empty<string>();
#if WINDOWS
    private IcDesktopBridge? _bridge;
#endif
    private bool _wired;
#if WINDOWS
    private Microsoft.UI.Xaml.Controls.WebView2? _wiredView;
#endif
    private string? _wiredLocale;
    private string? _configScriptId;

    public InstanceControllerPage(GameInstanceService svc)
    {
        _svc = svc;
        InitializeComponent();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Handler is gone → the control was disposed and rebuilt; never trust a
        // stale _wired.
        if (_wired && !StillWired()
#if WINDOWS
            // No view is recorded while a wiring is still running; that wiring is not stale.
            && _wiredView is not null
#endif
            )
        {
            _wired = false;
#if WINDOWS
            _wiredView = null;
#endif
        }
        else if (_wired && _wiredLocale != LocalizationResourceManager.Current.CurrentLocale)
        {
            // Language switched while this page stayed wired: re-seed the
            // injected config for the new locale on the same CoreWebView2 and
            // re-navigate so the fresh bootstrap applies.
            _ = ReloadConfigAsync();
            // The early return skips WireAsync, because the existing CoreWebView2 and bridge are
            // reused.
            return;
        }
        if (!_wired)
            _ = WireAsync();
    }

    /// <summary>True when the backing native control is alive, is the same
    /// WebView2 we wired, and still has a CoreWebView2.
    /// </summary>
    private bool StillWired()
    {
#if WINDOWS
        try
        {
            var native = Web.Handler?.PlatformView
                as Microsoft.UI.Xaml.Controls.WebView2;
            return native is not null
                && ReferenceEquals(native, _wiredView)
                && native.CoreWebView2 is not null;
        }
        catch { return false; }
#else
        return false; // no WebView2 off Windows
#endif
    }

    private string ConfigScript()
    {
        var loc = LocalizationResourceManager.Current;
        var strings = new Dictionary<string, string>
        {
            ["ic.offline"] = loc["IcDesktop_Offline"],
            ["icd.new"] = loc["IcDesktop_New"],
            ["icd.loadFailed"] = loc["IcDesktop_LoadFailed"],
            ["ic.offline2"] = loc["IcDesktop_Header"],
            ["ic.tip.exp"] = loc["IcDesktop_TipExport"],
            ["ic.tip.imp"] = loc["IcDesktop_TipImport"],
        };
        // Remembers which locale the injected strings were built for, so OnAppearing can tell when
        // they have gone stale.
        _wiredLocale = loc.CurrentLocale;
        return IcDesktopHost.ConfigScript(_scripts, loc.CurrentLocale, strings);
    }

    /// <summary>
    /// Swap the injected config bootstrap: remove the previous script by id,
    /// add a freshly-evaluated one, then re-navigate so it applies. The same
    /// CoreWebView2 is kept.
    /// </summary>
    private async Task ReloadConfigAsync()
    {
#if !WINDOWS
        await Task.CompletedTask; // no WebView2 off Windows
#else
        try
        {
            var core = _wiredView?.CoreWebView2;
            if (core is null) return;

            // Null until the first wiring has added a bootstrap; then nothing needs to be removed.
            if (_configScriptId is not null)
                core.RemoveScriptToExecuteOnDocumentCreated(_configScriptId);

            _configScriptId = await core.AddScriptToExecuteOnDocumentCreatedAsync(ConfigScript());
            // Injected scripts apply only to new documents, so the current page must be navigated
            // again to pick up the new config.
            core.Navigate(IcDesktopHost.ShellUrl);
        }
        catch (Exception ex)
        {
            DesktopLog.Default.Info("ic", $"language reload failed: {ex.Message}");
        }
#endif
    }

    private async void OnOpenAdvanced(object? sender, EventArgs e)
    {
        // Set before navigating so the settings page can open straight on the advanced section.
        SettingsViewModel.PendingSection = "advanced";
        await ShellNav.GoAsync("//Settings");
    }

    private void OnReload(object? sender, EventArgs e)
    {
        // Re-navigate the shell; if it never wired, retry the whole thing instead.
        if (!_wired) { _ = WireAsync(); return; }
#if WINDOWS
        (Web.Handler?.PlatformView as Microsoft.UI.Xaml.Controls.WebView2)
            ?.CoreWebView2?.Navigate(IcDesktopHost.ShellUrl);
#endif
    }

    private string PayloadDir()
    {
        var native = _svc.Config.NativeDllPath;
        // A blank path, or one with no directory part, falls back to the default payload folder.
        var dir = string.IsNullOrWhiteSpace(native) ? null : Path.GetDirectoryName(native);
        return !string.IsNullOrWhiteSpace(dir) ? dir! : IcDesktopPaths.DefaultPayloadDir;
    }

    private void ShowProblem(string text)
    {
        Problem.Text = text;
        // An empty text hides the whole prompt box, including the Advanced button.
        ProblemBox.IsVisible = !string.IsNullOrEmpty(text);
    }

    private async Task WireAsync()
    {
        var loc = LocalizationResourceManager.Current;
        var payloadDir = PayloadDir();
        var huaiDir = IcDesktopPaths.BradetroUiDir(payloadDir);
        var icDir = Path.Combine(huaiDir, "IC");
        if (!File.Exists(Path.Combine(icDir, "ic.html")))
        {
            DesktopLog.Default.Info("ic", $"Instance Controller page not found at {icDir}");
            ShowProblem(loc["IcDesktop_NoAddin"]);
            return;
        }
        ShowProblem("");
#if !WINDOWS
        // No WebView2 off Windows: wait for a native view as on Windows before it exists.
        Web.HandlerChanged -= OnHandlerChanged;
        Web.HandlerChanged += OnHandlerChanged;
        await Task.CompletedTask;
#else
        try
        {
            // The native control may not exist yet on first appearance; wiring is deferred to the
            // first HandlerChanged instead of failing.
            if (Web.Handler?.PlatformView is not Microsoft.UI.Xaml.Controls.WebView2 native)
            {
                // Unsubscribing first keeps repeated early calls from stacking multiple handlers
                // on the event.
                Web.HandlerChanged -= OnHandlerChanged;
                Web.HandlerChanged += OnHandlerChanged;
                return;
            }
            // Set before the first await so a second OnAppearing or OnHandlerChanged during setup
            // doesn't start a parallel wiring; the catch below clears it again.
            _wired = true;
            await native.EnsureCoreWebView2Async();
            var core = native.CoreWebView2;

            // The UI folder is served from one virtual host; the helper pages
            // opened by the shell resolve from a second one.
            var icHostDir = Path.Combine(AppContext.BaseDirectory, "IcHost");
            core.SetVirtualHostNameToFolderMapping(
                "huanui.gartetro.example", huaiDir,
                Microsoft.Web.WebView2.Core.CoreWebView2HostResourceAccessKind.Allow);
            core.SetVirtualHostNameToFolderMapping(
                "ichost.gartetro.example", icHostDir,
                Microsoft.Web.WebView2.Core.CoreWebView2HostResourceAccessKind.Deny);

            // File enumeration runs off the UI thread; the ordered list is captured before
            // ConfigScript reads it.
            _scripts = (await Task.Run(() =>
                IcDesktopHost.ScriptOrder(
                    Directory.EnumerateFiles(icDir, "*.js").Select(Path.GetFileName).OfType<string>())))
                .ToList();
            // The id is kept so a language switch can remove this bootstrap before adding its
            // replacement; otherwise both would run on every document.
            _configScriptId = await core.AddScriptToExecuteOnDocumentCreatedAsync(ConfigScript());
            // Recorded only after setup succeeds, so StillWired compares against the view that
            // actually carries the scripts and host mappings.
            _wiredView = native;

            // Messages from the shell are brokered through the native bridge.
            var bridge = _bridge = IcDesktopBridge.ForPayload(payloadDir);
            bridge.Dialogs = new IcFileDialogs(() => loc["IcDesktop_FilterInstances"]);
            bridge.Push += js =>
                Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(() =>
                {
                    // The script task is not awaited; an error while the view is being torn down
                    // is ignored.
                    try { core.ExecuteScriptAsync(js); } catch { }
                });
            core.WebMessageReceived += (sender, e) =>
            {
                // Only messages coming from the shell origin are serviced.
                if (!(e.Source ?? "").StartsWith(
                        IcDesktopHost.ShellOrigin + "/", StringComparison.OrdinalIgnoreCase))
                    return;
                string msg;
                // Messages that are not strings throw here and are skipped.
                try { msg = e.TryGetWebMessageAsString(); } catch { return; }
                bridge.Enqueue(msg);
            };

            core.Navigate(IcDesktopHost.ShellUrl);
        }
        catch (Exception ex)
        {
            _wired = false;   // let the next appearance retry
            ShowProblem(string.Format(loc["IcDesktop_NoWebView"], ex.Message));
        }
#endif
    }

    private void OnHandlerChanged(object? sender, EventArgs e)
    {
        // One-shot handler: it detaches itself so later handler swaps don't rewire on their own;
        // OnAppearing detects those through StillWired.
        Web.HandlerChanged -= OnHandlerChanged;
        if (!_wired) _ = WireAsync();
    }
}
