/*
 * Connects remote-link bundle requests to the app by setting two delegates on RemoteLinkService
 * and subscribing to its events. One delegate builds a diagnostic zip on a pool thread without
 * asking. The other shows a modal ask page and returns the zip the user chose, or null. The asking
 * and sent events raise tray toasts, and clicking the "taken" toast shows an alert with the last
 * sent summary. That summary lives in a local string captured by every lambda, so either delegate
 * can overwrite it before the alert reads it.
 */
using Microsoft.Extensions.DependencyInjection;
using VALNOTRA.Desktop.Diagnostics.Bundle;
using VALNOTRA.Desktop.Dialogs;
using VALNOTRA.Desktop.Notifications;
using VALNOTRA.Desktop.Localization;
using VALNOTRA.Desktop.Pages;
using VALNOTRA.Desktop.RemoteLink;
using VALNOTRA.Desktop.ViewModels;

namespace VALNOTRA.Desktop.Services;

public static class RemoteBundleWiring
{
    /// <summary>
    /// Passed as the minutes argument to both RemoteBundleBuilder.Build and ReportProblemViewModel,
    /// so the silent path and the asked path use the same value.
    /// </summary>
    private const int Minutes = 30;

    /// <summary>build 阶段在后台线程跑：生成诊断包，记下本次发送内容摘要，返回 zip 字节。</summary>
    private static byte[] BuildBundle(ReportProblemLauncher launcher, string temp, ref string lastSent)
    {
        // Character names are excluded on this silent path; all output goes under the shared temp
        // folder passed in.
        var (zip, code) = RemoteBundleBuilder.Build(launcher.BuildEnvironment(), Minutes,
            includeCharacterNames: false, tempDir: temp);
        // Writing through ref updates the variable captured in Wire, which is the text the
        // tray-click alert later shows.
        lastSent = code;
        return zip;
    }

    /// <summary>ask 阶段：弹 modal 让用户选数据 → 读回生成的 zip 字节；取消/超时=null=不发。
    /// 没有显示中的页面=拿不到用户决定→null，不开对话。</summary>
    private static async Task<byte[]?> AskBundle(string peer, ReportProblemLauncher launcher, string temp,
        LocalizationResourceManager loc, CancellationToken ct, Action<string> setLastSent)
    {
        // The deadline is fixed at 60 seconds from now, before hopping to the main thread, and
        // handed to the ask page.
        var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(60);
        // Assigned inside the main-thread lambda and read afterwards to build the summary; it
        // stays null when no page is showing.
        ReportProblemViewModel? vm = null;
        // Page lookup, modal push and the wait for page.Result all run on the main thread; the
        // result is the path of the generated zip, or null when nothing is to be sent.
        var path = await MainThread.InvokeOnMainThreadAsync<string?>(async () =>
        {
            var current = Shell.Current?.CurrentPage;
            if (current == null) return null;   // 没显示中的页面：见上
            vm = new ReportProblemViewModel(launcher.BuildEnvironment(), new UnavailableReportSender(), temp,
                minutes: Minutes, ui: MauiUiDispatcher.Instance, text: key => loc[key],
                openFolder: ReportProblemLauncher.OpenFolder) { NamelessClientRows = true };
            var page = new RemoteBundleAskPage(vm, peer, ct, deadline);
            await current.Navigation.PushModalAsync(page);
            return await page.Result;
        });
        // Throws OperationCanceledException if the token was cancelled while the dialog was open,
        // before any file is read.
        ct.ThrowIfCancellationRequested();
        if (path == null) return null;
        try
        {
            // Uses CancellationToken.None, so the request token cannot interrupt reading a bundle
            // the user already approved.
            var zip = await File.ReadAllBytesAsync(path, CancellationToken.None);
            // One line per included group, label and size text separated by two spaces; for
            // example, two included groups give two lines joined with Environment.NewLine.
            setLastSent(string.Join(Environment.NewLine,
                (vm?.Groups ?? Array.Empty<ReportGroup>())
                    .Where(g => g.Included)
                    .Select(g => g.Label + "  " + g.SizeText)));
            return zip;
        }
        finally
        {
            // Runs whether the read succeeds or throws; delete errors are ignored.
            try { File.Delete(path); } catch { }   // 临时包只用于本次传输
        }
    }

    public static void Wire(MauiApp app, RemoteLinkViewModel remote, TrayService tray)
    {
        var sp = app.Services;
        var launcher = sp.GetRequiredService<ReportProblemLauncher>();
        var remoteLinkService = sp.GetRequiredService<RemoteLinkService>();
        // Resolved and discarded so that the controller instance is created at this point.
        _ = sp.GetRequiredService<RemoteLinkController>();
        // Fixed folder under the system temp path, shared by the silent build and the ask page's
        // view model.
        var temp = Path.Combine(Path.GetTempPath(), "GarteTro-remote-bundle");
        string lastSent = "";   // 最近一次发出的内容摘要（下面几个 lambda 共享）
        // takenToast decides whether a tray click opens the sent-content alert; askToast is set
        // when the asking toast is shown.
        bool askToast = false, takenToast = false;
        remote.OpenFolder = ReportProblemLauncher.OpenFolder;

        var L = LocalizationResourceManager.Current;
        // The token is passed to Task.Run only, so it can stop the build from starting but is not
        // checked once BuildBundle runs.
        remoteLinkService.BuildBundle = ct => Task.Run(() => BuildBundle(launcher, temp, ref lastSent), ct);
        remoteLinkService.AskBundle = (peer, ct) => AskBundle(peer, launcher, temp, L, ct, s => lastSent = s);
        remoteLinkService.BundleAsking += async peer =>
        {
            bool mainInFront;
            // The window check runs on the main thread; any exception counts as "not in front", so
            // the toast is still shown.
            try { mainInFront = await MainThread.InvokeOnMainThreadAsync<bool>(TrayService.IsMainWindowInFront).ConfigureAwait(false); }
            catch { mainInFront = false; }
            if (mainInFront) return;   // 主窗在前台：弹窗本身就看得见，不再冒气泡
            askToast = true;
            try
            {
                tray.Show(string.Format(L["RemoteBundle_ToastTitleFmt"], peer), L["RemoteBundle_ToastBody"],
                    VALNOTRA.Desktop.Dialogs.AlertLevel.Warning);
            }
            catch { }
        };
        remoteLinkService.BundleSent += (peer, size, trusted) =>
        {
            // Sends from untrusted peers raise neither a toast nor a hub notification.
            if (!trusted) return;
            var body = string.Format(L["RemoteBundle_TakenFmt"], peer, ReportProblemViewModel.FormatSize(size));
            takenToast = true;
            try { tray.Show(body, L["RemoteBundle_SeeSent"], VALNOTRA.Desktop.Dialogs.AlertLevel.Info); } catch { }
            // Raised as a second notification independent of the tray toast; each one's failure is
            // swallowed separately.
            try { sp.GetRequiredService<NotificationHub>().RaiseAsync("system.remote_bundle_taken",
                "", L["RemoteBundle_SeeSent"], body, null); } catch { }
        };
        tray.NotificationClicked += () =>
        {
            if (takenToast)   // 点"已收取"气泡：展示本次发出的内容
            {
                // The flag is cleared before dispatching, so a second click does not open another
                // alert.
                takenToast = false;
                MainThread.BeginInvokeOnMainThread(async () =>
                {
                    try
                    {
                        // Uses GetService, not GetRequiredService: if no dialog service is
                        // registered, the click does nothing.
                        var dialogs = sp.GetService<IDialogService>();
                        if (dialogs != null)
                            await dialogs.AlertAsync(L["RemoteBundle_SentTitle"], lastSent, VALNOTRA.Desktop.Dialogs.AlertLevel.Info);
                    }
                    catch { }
                });
            }
            // Every click clears askToast, including a click on the asking toast itself.
            askToast = false;
        };
    }
}
