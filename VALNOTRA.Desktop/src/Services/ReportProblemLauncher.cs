/*
 * Opens the report-problem questionnaire and assembles the inputs it needs. BuildEnvironment
 * gathers the app version, payload path, log locations, install identity and de-duplicated account
 * and character names. BuildContext and BuildScrubOptions each call it again and derive a report
 * context or masking options from it. ShowAsync runs on the main thread, does nothing while a
 * report page is already open, and wires view-model callbacks for the clipboard, per-client
 * screenshots, success reporting and client names. ShowForClientAsync narrows this to one client
 * and passes that client the resulting code. Two binding converters for image bytes and inverted
 * booleans follow.
 */
using VALNOTRA.Desktop.Diagnostics.Bundle;
using VALNOTRA.Desktop.Dialogs;
using VALNOTRA.Desktop.Localization;
using VALNOTRA.Desktop.Pages;
using VALNOTRA.Desktop.Services;
using VALNOTRA.Desktop.Diagnostics.Usage;

namespace VALNOTRA.Desktop.Services;

/// <summary>报问题问卷入口：组装报告环境、打开问卷页，并为问卷提供客户端窗口列表与截图。</summary>
public sealed class ReportProblemLauncher
{
    private readonly GameInstanceService _svc;
    private readonly AccountStore _accounts;
    private readonly SessionRoster _roster;
    private readonly IReportSender _sender;
    private readonly WindowCaptureService _capture;
    private readonly Diagnostics.Install.InstallIdentity _identity;

    /// <summary>问卷窗口打开中：防止叠开第二个报告页。</summary>
    private bool _open;

    public ReportProblemLauncher(GameInstanceService svc, AccountStore accounts, SessionRoster roster,
        IReportSender sender, WindowCaptureService capture, Diagnostics.Install.InstallIdentity identity)
    {
        _svc = svc; _accounts = accounts; _roster = roster; _sender = sender; _capture = capture;
        _identity = identity;
    }

    /// <summary>报告目录：team.json 旁边的 reports\。</summary>
    public static string ReportsDir =>
        Path.Combine(Path.GetDirectoryName(TeamStore.DefaultPath) ?? Path.GetTempPath(), "reports");

    /// <summary>
    /// Blank names are skipped and both lists are de-duplicated ignoring case, so "Foo" followed by
    /// "foo" keeps only "Foo"; character names come from accounts and the session roster and are
    /// attached afterwards via WithCharacters.
    /// </summary>
    public BundleEnvironment BuildEnvironment()
    {
        var about = AboutInfo.FromAssembly(typeof(ReportProblemLauncher).Assembly,
            AppContext.BaseDirectory, DesktopPaths.DataDir, UiLocaleStore.UserDataDir(), DesktopPaths.LogDir);
        var accounts = new List<string>();
        var characters = new List<string>();   // 账内角色名 + 会话名单里的角色名
        foreach (var a in _accounts.Accounts)
        {
            if (!string.IsNullOrWhiteSpace(a.AccountName)) accounts.Add(a.AccountName);
            // Both the account name and the display name of each account go into the same list.
            if (!string.IsNullOrWhiteSpace(a.Name)) accounts.Add(a.Name);
            foreach (var ch in a.Characters)
                if (!string.IsNullOrWhiteSpace(ch.Name)) characters.Add(ch.Name);
        }
        foreach (var e in _roster.Entries)
            if (!string.IsNullOrWhiteSpace(e.Character)) characters.Add(e.Character!);

        var env = BundleEnvironmentFactory.Create(
            appVersion: about.DisplayVersion,
            payloadDll: _svc.Config.NativeDllPath,
            userLogDir: LogPaths.UserLogDir(),
            desktopLogPath: DesktopPaths.DesktopLog,
            knownAccounts: accounts.Distinct(StringComparer.OrdinalIgnoreCase).ToList()   // 剥名用：账号名/显示名
        , installId: _identity.InstallId, mg: _identity.Mg, hw: _identity.Hw);
        return env.WithCharacters(characters.Distinct(StringComparer.OrdinalIgnoreCase).ToList());
    }

    /// <summary>报告上下文：应用版本、载荷哈希前缀、游戏版本、语言与安装标识。</summary>
    public Diagnostics.Report.ReportContext BuildContext()
    {
        var env = BuildEnvironment();
        string gameBuild = "";
        try
        {
            // The game build is the executable's file version; an empty path, a missing file or a
            // read failure leaves it empty.
            var exe = _svc.Config.GameExePath;
            if (!string.IsNullOrWhiteSpace(exe) && File.Exists(exe))
                gameBuild = System.Diagnostics.FileVersionInfo.GetVersionInfo(exe).FileVersion ?? "";
        }
        catch { }
        // Keeps the first 12 characters only when PayloadSha is at least 12 long and does not
        // start with '('; for example, a 64-character hex value yields its first 12 characters,
        // and any value starting with '(' yields an empty string.
        var hookSha = env.PayloadSha.Length >= 12 && !env.PayloadSha.StartsWith('(')
            ? env.PayloadSha[..12] : "";
        return new Diagnostics.Report.ReportContext(env.AppVersion, hookSha, gameBuild,
            LocalizationResourceManager.Current.CurrentLocale, _identity.InstallId, _identity.Mg, _identity.Hw);
    }

    /// <summary>脱敏选项：用户名、账号名、角色名与当前密钥一并掩码。</summary>
    public Diagnostics.Bundle.ScrubOptions BuildScrubOptions()
    {
        var env = BuildEnvironment();
        IReadOnlyList<string> secrets;
        // A null delegate, a null result or an exception all give an empty secret list.
        try { secrets = VALNOTRA.Desktop.Notifications.NotificationHub.CurrentSecrets?.Invoke() ?? Array.Empty<string>(); }
        catch { secrets = Array.Empty<string>(); }
        return new ScrubOptions { UserName = env.UserName, KnownAccounts = env.KnownAccounts, KnownCharacters = env.KnownCharacters, KnownSecrets = secrets };
    }

    /// <summary>客户端菜单发起的报问题：只列该客户端的画面；发送成功后把自报码回传给该客户端。</summary>
    public Task ShowForClientAsync(int pid, string character) => ShowAsync(minutes: 30,
        onlyClientPid: pid, onlyClientName: character,
        notifyClientCode: code => System.Threading.Tasks.Task.Run(() =>
        {
            // The code is sent as a command to that client's control adapter on a pool thread;
            // failures are ignored.
            try { ControlClientAdapter.ForPid(pid).Exec("huanreport code " + code); } catch { }
        }));

    /// <summary>initialDescription 预填问题描述；attachments 为初始附件。</summary>
    public Task ShowAsync(int minutes, string initialDescription = "",
        IReadOnlyList<string>? attachments = null, int? onlyClientPid = null, string? onlyClientName = null,
        Action<string>? notifyClientCode = null)
        => MainThread.InvokeOnMainThreadAsync(async () =>
        {
            // All of ShowAsync runs on the main thread, so this check and the set below cannot
            // interleave between calls.
            if (_open) return;   // 问卷窗口已经开着：不开第二个 modal
            // Counted before checking for a page, so an attempt that finds no page is still
            // counted.
            UsageCounterStore.Default.Count("report.opened");
            // Falls back to the first window's page when there is no Shell.
            var page = Shell.Current ??
                       Microsoft.Maui.Controls.Application.Current?.Windows.FirstOrDefault()?.Page;
            if (page == null) return;
            // Declared before construction so the Sent callback in the initializer can read
            // vm.ReportCode once the report is sent.
            ReportProblemViewModel? vm = null;
            // ShotWindows lists roster entries with a window handle or a positive pid, limited to
            // onlyClientPid when one is given. An entry without a character uses onlyClientName
            // for that pid, otherwise "client-<pid>"; for example, pid 4120 with no names gives
            // "client-4120".
            vm = new ReportProblemViewModel(BuildEnvironment(), _sender, ReportsDir,
                minutes: minutes, ui: MauiUiDispatcher.Instance, text: key => LocalizationResourceManager.Current[key],
                openFolder: OpenFolder, initialDescription: initialDescription, attachments: attachments)
            {
                CopyText = text => MainThread.BeginInvokeOnMainThread(() =>
                {
                    try { Microsoft.Maui.ApplicationModel.DataTransfer.Clipboard.Default.SetTextAsync(text); } catch { }
                }),
                // 有窗口或进程的客户端 = 可截画面
                ShotWindows = () => _roster.Entries
                    .Where(e => (e.Hwnd != IntPtr.Zero || e.Pid > 0)
                                && (onlyClientPid == null || e.Pid == onlyClientPid.Value))
                    .Select(e => (e.Pid, string.IsNullOrWhiteSpace(e.Character)
                        ? (onlyClientPid == e.Pid && !string.IsNullOrWhiteSpace(onlyClientName) ? onlyClientName! : $"client-{e.Pid}")
                        : e.Character!)).ToList(),
                CaptureShot = pid =>
                {
                    // Width is capped at 1280; any status other than Ok yields null rather than an
                    // image.
                    var r = _capture.Capture(pid, maxWidth: 1280);
                    return r.Status == WindowCaptureService.CaptureStatus.Ok ? r.Png : null;
                },
                Sent = (title, toast, line) => MainThread.BeginInvokeOnMainThread(() =>
                {
                    // Success is reported to LaunchFlow when it is registered, then the report
                    // code goes to notifyClientCode when both exist; each step's failure is
                    // ignored on its own.
                    try { IPlatformApplication.Current?.Services.GetService<LaunchFlow>()?.ReportSuccess(title, toast, [line]); }
                    catch { }
                    // 把自报码递给发起报问题的客户端
                    try { var code = vm?.ReportCode; if (notifyClientCode != null && !string.IsNullOrEmpty(code)) notifyClientCode(code); }
                    catch { }
                }),
                ClientName = pid =>
                {
                    // An unknown pid or a blank character name both map to null.
                    var name = _roster.Find(pid)?.Character;
                    return string.IsNullOrWhiteSpace(name) ? null : name;
                }
            };
            // Set before the push so another call during the await returns early; if the push
            // throws, the flag is reset and the exception propagates.
            _open = true;
            // The Closed handler is attached only after a successful push; it is what allows the
            // next report page to open.
            try { await page.Navigation.PushModalAsync(new ReportProblemPage(vm)); }
            catch { _open = false; throw; }
            // 关闭即清
            vm.Closed += (_, _) => _open = false;
        });

    public static void OpenFolder(string dir)
    {
        // Starts explorer.exe on the quoted folder, disposes the returned Process right away and
        // ignores start failures.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"\"{dir}\"") { UseShellExecute = true })?.Dispose(); }
        catch { }
    }
}

/// <summary>图像字节 → ImageSource。</summary>
public sealed class BytesToImageConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        // Null, non-byte values and empty arrays give null; the stream factory wraps the same
        // array in a new MemoryStream each time it is called.
        if (value is not byte[] bytes || bytes.Length == 0) return null;
        return ImageSource.FromStream(() => new MemoryStream(bytes));
    }
    /// <summary>
    /// One-way only: converting back always yields null.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) => null;
}

/// <summary>布尔取反（双向）。</summary>
public sealed class InvertBoolConverter : IValueConverter
{
    /// <summary>
    /// Any non-bool value, including null, becomes true; ConvertBack applies the same rule.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => value is bool b ? !b : true;
    public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => value is bool b ? !b : true;
}
