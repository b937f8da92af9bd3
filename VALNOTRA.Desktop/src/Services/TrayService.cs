using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.ApplicationModel;
using VALNOTRA.Desktop.Localization;
using VALNOTRA.Desktop.ViewModels;

namespace VALNOTRA.Desktop.Services;

public sealed partial class TrayService : IToastNotifier, IDisposable
{
    private readonly AlertSettings _settings;
    private readonly AlertSettingsStore _store;
    // Built last in the constructor, from a factory that receives this tray.
    private readonly SessionAlertService _alerts;
    private readonly ControlCenterViewModel _controlCenter;
#if WINDOWS
    private System.Windows.Forms.NotifyIcon? _icon;

    // Tray glyph + attention state (the count the window badge shows).
    private System.Drawing.Icon? _plainIcon, _dotIcon;
    private int _attention,      // last count applied to the icon
                _pending = 0;     // latest count pushed; replayed when the icon is created
    private bool _exitHooked;

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool DestroyIcon(IntPtr hIcon);

    // Window-level plumbing.
    private const int SW_RESTORE = 9;
    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool ShowWindow(nint hWnd, int nCmdShow);
    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint hWnd);
    // Z-order / activation queries.
    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern nint GetForegroundWindow();
    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool IsWindowVisible(nint hWnd);
    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool IsIconic(nint hWnd);
#endif

    public TrayService(AlertSettings settings, AlertSettingsStore store,
        ControlCenterViewModel controlCenter,
        Func<TrayService, SessionAlertService> alertsFactory)
    {
        _settings = settings; _store = store; _controlCenter = controlCenter;
        _alerts = alertsFactory(this);
    }

    private static string Loc(string key, string english) =>
        LocFormat.Text(k => LocalizationResourceManager.Current[k], key, english);

#if WINDOWS
    public void Start()
    {
        if (_icon != null) return;   // idempotent against a second Start
        try
        {
            var renderer = new TrayMenuRenderer();
            var menu = new System.Windows.Forms.ContextMenuStrip
            {
                Renderer = renderer, BackColor = TrayMenuRenderer.Surface, ForeColor = TrayMenuRenderer.Text,
                Font = new System.Drawing.Font("Segoe UI", 10f), ShowImageMargin = false, ShowCheckMargin = true,
                MinimumSize = new System.Drawing.Size(300, 0), Padding = new System.Windows.Forms.Padding(6)
            };
            // The strip starts with a placeholder item; the comment says Opening only fires on a
            // non-empty strip, and Rebuild replaces the placeholder.
            menu.Items.Add(new System.Windows.Forms.ToolStripMenuItem("-"));   // never-empty → Opening fires
            // Failures while building the menu are logged instead of thrown, and Cancel is forced
            // to false so the menu still opens.
            menu.Opening += (_, e) => { try { Rebuild(menu); } catch (Exception ex) { GameInstanceService.Log("Tray menu build failed: " + ex.Message); } e.Cancel = false; };

            _icon = new System.Windows.Forms.NotifyIcon
            {
                Text = Loc("AppShell_GarteTroControl", "GarteTro"), Icon = LoadIcon(), Visible = true
            };
            // Apply an attention state pushed before the icon existed.
            if (_pending > 0)
            {
                // _pending is cleared before SetAttention. SetAttention sets it again to v and
                // applies it, because _attention is still 0 and v is greater than 0.
                var v = _pending; _pending = 0;
                SetAttention(v);
            }
            // Rounded popup surface; the owner-drawn ContextMenuStrip stays as the fallback.
            var popup = new TrayPopupHost(OnPopupChoice, Text);
            // Tray-thread faults are logged and recorded, and the popup is closed.
            System.Windows.Forms.Application.ThreadException += (_, e) =>
            {
                try { GameInstanceService.Log("Tray thread exception: " + e.Exception); } catch { }
                try { VALNOTRA.Desktop.Diagnostics.Crash.DesktopCrashCapture.RecordTray(e.Exception); } catch { }
                try { popup.Close(); } catch { }
            };
            // The presenter chooses between the popup and the owner-drawn menu.
            var presenter = new TrayMenuPresenter(
                TrayMenuPresenter.SwitchFromEnvironment,
                () => popup.Show(TrayMenuModel.Build(ReadState(), Text)),
                () => menu.Show(System.Windows.Forms.Control.MousePosition),
                m => GameInstanceService.Log(m));
            _icon.MouseUp += (_, e) => { if (e.Button == System.Windows.Forms.MouseButtons.Right) presenter.Show(); };
            _icon.MouseClick += (_, e) => { if (e.Button == System.Windows.Forms.MouseButtons.Left) { ShowMainWindow(); try { NotificationClicked?.Invoke(); } catch { } } };
            _icon.BalloonTipClicked += (_, _) => { ShowMainWindow(); try { NotificationClicked?.Invoke(); } catch { } };
        }
        catch (Exception e) { GameInstanceService.Log("TrayService.Start failed: " + e.Message); }

        // The guard subscribes the exit hooks once. Start can run again after a failed attempt has
        // left _icon null.
        if (!_exitHooked)
        {
            _exitHooked = true;
            AppCloseState.PrepareForExit += HideIconForExit;
            AppCloseState.ExitCancelled += RestoreIconAfterCancelledExit;
            // The icon is removed on process exit and on crashes so that no stale glyph stays in
            // the notification area.
            AppDomain.CurrentDomain.ProcessExit += (_, _) => RemoveIcon();
            AppDomain.CurrentDomain.UnhandledException += (_, _) => RemoveIcon();
        }

        // Polling starts even if creating the icon failed. The 2000 is passed to
        // ControlCenterViewModel.Start as-is.
        try { _controlCenter.Start(2000); } catch (Exception e) { GameInstanceService.Log("TrayService roster poll failed: " + e.Message); }
    }

    /// <summary>True while the tray icon exists and is visible.</summary>
    public bool IsAvailable => _icon is { Visible: true };
#endif

    private static IServiceProvider? Services => Microsoft.Maui.IPlatformApplication.Current?.Services;

    private TrayMenuState ReadState()
    {
        var sp = Services;
        var remote = sp?.GetService<RemoteLinkViewModel>();
        var teams = sp?.GetService<TeamStore>();
        var accounts = sp?.GetService<AccountStore>();
        var launch = sp?.GetService<LaunchViewModel>();

        // A reload failure is ignored, and the menu is built from the team list already loaded.
        try { teams?.ReloadIfChanged(); } catch { }
        // Missing services give empty lists, so the menu still builds when no services are
        // available yet.
        var teamNames = teams?.Teams.Select(t => t.Name).ToList() ?? new List<string>();
        var chars = accounts?.Accounts
            .SelectMany(a => a.Characters.Select(c => new TrayCharacter(a.Name, c.Name))).ToList() ?? new List<TrayCharacter>();

        return new TrayMenuState(
            RunningClients: _controlCenter.Entries.Count,
            RemoteOn: remote is { IsRemoteActive: true } or { IsConnectedToRemote: true },
            Squads: teamNames,
            Characters: chars,
            LaunchBusy: launch?.LaunchBusy == true,
            ToastsEnabled: _settings.ToastsEnabled,
            AutoRelaunchEnabled: _settings.AutoRelaunchEnabled);
    }

    private static Func<string, string> Text => k => LocalizationResourceManager.Current[k];

#if WINDOWS
    private void Rebuild(System.Windows.Forms.ContextMenuStrip menu)
    {
        menu.Items.Clear();
        foreach (var e in TrayMenuModel.Build(ReadState(), Text))
            menu.Items.Add(ItemFor(e));
    }

    private static string Esc(string s) => s.Replace("&", "&&");   // '&' is the mnemonic prefix — double it

    private System.Windows.Forms.ToolStripItem ItemFor(TrayEntry e) => e.Kind switch
    {
        TrayEntryKind.Separator => new System.Windows.Forms.ToolStripSeparator(),
        TrayEntryKind.Status => new System.Windows.Forms.ToolStripMenuItem(Esc(e.Text))
        {
            Enabled = false, ShortcutKeyDisplayString = e.Detail,
            Font = new System.Drawing.Font("Segoe UI", 10f, System.Drawing.FontStyle.Bold),
            Tag = e.Good ? "status-good" : "status", Padding = new System.Windows.Forms.Padding(0, 6, 0, 6)
        },
        TrayEntryKind.Toggle => MakeToggle(e),
        _ => MakeItem(e)
    };

    private System.Windows.Forms.ToolStripMenuItem MakeItem(TrayEntry e)
    {
        var item = new System.Windows.Forms.ToolStripMenuItem(Esc(e.Text)) { Enabled = e.Enabled, ShortcutKeyDisplayString = e.Detail, Padding = new System.Windows.Forms.Padding(0, 8, 0, 8), Tag = e.Good ? "good" : (e.Danger ? "danger" : null) };
        if (e.Action == TrayAction.Open) item.Font = new System.Drawing.Font("Segoe UI", 10f, System.Drawing.FontStyle.Bold);
        if (e.Kind == TrayEntryKind.Submenu && e.Children != null)
        {
            // Each submenu dropdown gets its own renderer and colours; otherwise it would be drawn
            // with the default look and not the themed surface.
            if (item.DropDown is System.Windows.Forms.ToolStripDropDownMenu dd) dd.Renderer = new TrayMenuRenderer();
            if (item.DropDown is System.Windows.Forms.ToolStripDropDownMenu dd3) { dd3.BackColor = TrayMenuRenderer.Surface; dd3.ForeColor = TrayMenuRenderer.Text; dd3.ShowImageMargin = false; dd3.Font = new System.Drawing.Font("Segoe UI", 10f); }
            foreach (var c in e.Children) item.DropDownItems.Add(ItemFor(c));
        }
        else if (e.Action != TrayAction.None)
        {
            // Only leaf items with an action get a click handler. Submenus and None entries stay
            // inert.
            item.Click += (_, _) => Run(e);
        }
        return item;
    }
#endif

    private void OnPopupChoice(TrayEntry e)
    {
        // The popup sends the entry as it was drawn, so the new state is the inverse of e.Checked.
        // The strip's toggles instead read item.Checked after CheckOnClick has flipped it.
        if (e.Kind == TrayEntryKind.Toggle) SetToggle(e.Action, !e.Checked); else if (e.Action != TrayAction.None) Run(e);
    }

#if WINDOWS
    private System.Windows.Forms.ToolStripItem MakeToggle(TrayEntry e)
    {
        var item = new System.Windows.Forms.ToolStripMenuItem(Esc(e.Text)) { Checked = e.Checked, CheckOnClick = true, Padding = new System.Windows.Forms.Padding(0, 8, 0, 8) };
        // CheckedChanged fires on every change of Checked, including ones made in code, and each
        // one persists the settings.
        item.CheckedChanged += (_, _) => SetToggle(e.Action, item.Checked);
        return item;
    }
#endif

    private void SetToggle(TrayAction action, bool on)
    {
        if (action == TrayAction.ToggleToasts) _settings.ToastsEnabled = on;
        else if (action == TrayAction.ToggleAutoRelaunch) _settings.AutoRelaunchEnabled = on;
        Persist();
    }

    private static Task Go(string route) => ShellNav.GoAsync(route);

    private void Run(TrayEntry e)
    {
        // Menu events arrive on the WinForms tray thread. The action is marshalled to the MAUI
        // main thread, and every failure is logged inside, because the async lambda has no caller
        // to observe it.
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            try
            {
                var sp = Services;
                if (e.Action != TrayAction.Quit) ShowMainWindow();   // Quit closes without flashing the window
                switch (e.Action)
                {
                    case TrayAction.Sessions: await Go("//ControlCenter"); break;
                    case TrayAction.RemoteLink:
                    {
                        var remote = sp?.GetService<RemoteLinkViewModel>();
                        if (remote != null) remote.RaisePopup?.Invoke(); else await Go("RemoteLink");
                        break;
                    }
                    case TrayAction.ReportProblem:
                    {
                        var report = sp?.GetService<ReportProblemLauncher>();
                        if (report != null) await report.ShowAsync(30);
                        break;
                    }
                    case TrayAction.LaunchSquad:
                    {
                        // Launch actions move to the Launch page first, then start the launch.
                        // Nothing happens if the view model cannot be resolved.
                        var lv = sp?.GetService<LaunchViewModel>();
                        if (lv == null) break;
                        await Go("//Launch");
                        await lv.LaunchSquadByNameAsync(e.Arg);
                        break;
                    }
                    case TrayAction.LaunchCharacter:
                    {
                        var lc = sp?.GetService<LaunchViewModel>();
                        if (lc == null) break;
                        await Go("//Launch");
                        await lc.LaunchCharacterByNameAsync(e.Arg, e.Arg2);
                        break;
                    }
                    case TrayAction.Quit: await QuitAsync(sp); break;
                }
            }
            catch (Exception ex) { GameInstanceService.Log($"Tray action {e.Action} failed: {ex.Message}"); }
        });
    }

    private async Task QuitAsync(IServiceProvider? sp)
    {
        // The running count is taken before the prompt so that the log line and the prompt use the
        // same number.
        int running = _controlCenter.Entries.Count;
        // The pre-exit confirm and the exit marking go through AppCloseState; the shutdown through AppExitSequence.
        if (!await AppCloseState.ConfirmThenMarkAsync(async () =>
        {
            if (!TrayMenuModel.QuitAsks(running)) return true;
            // With no AppExitSequence registered, the prompt assumes the clients will not be
            // closed.
            var willClose = sp?.GetService<AppExitSequence>()?.WillCloseClients ?? false;
            var (title, message, accept, cancel) = TrayMenuModel.QuitPrompt(running, willClose, Text);
            var dialogs = sp?.GetService<VALNOTRA.Desktop.Dialogs.IDialogService>();
            ShowMainWindow();
            // With no dialog service available, quitting goes ahead without a prompt.
            return dialogs is null || await dialogs.ConfirmAsync(title, message, accept, cancel, TrayMenuModel.QuitKind(willClose));
        }, CloseReason.AppExitRequested)) return;

        GameInstanceService.Log($"[tray] Quit ({running} marked clients running)");
        var exitSeq = sp?.GetService<AppExitSequence>();
        if (exitSeq is not null)
            // Same exit sequence as the window close path.
            await Task.Run(() => exitSeq.Run("tray Quit"));
        Microsoft.Maui.Controls.Application.Current?.Quit();
    }

#if WINDOWS
    public void Show(string title, string message, VALNOTRA.Desktop.Dialogs.AlertLevel level)
    {
        // The field is read once into a local because RemoveIcon can null it from another thread
        // before the posted lambda runs.
        var icon = _icon;
        if (icon is null) return;
        var tip = level switch { VALNOTRA.Desktop.Dialogs.AlertLevel.Warning => System.Windows.Forms.ToolTipIcon.Warning, VALNOTRA.Desktop.Dialogs.AlertLevel.Error => System.Windows.Forms.ToolTipIcon.Error, _ => System.Windows.Forms.ToolTipIcon.Info };
        MainThread.BeginInvokeOnMainThread(() =>
        {
            try { icon.ShowBalloonTip(8000, Trunc(title, 63), Trunc(message, 255), tip); }
            catch { }
        });
    }
#endif

    /// <summary>
    /// Balloon text is capped at 63 characters for the title and 255 for the message. A longer
    /// string keeps max−1 characters plus an ellipsis, so a 70-character title becomes 62
    /// characters and "…". An empty or null string becomes a single space.
    /// </summary>
    private static string Trunc(string s, int max) => string.IsNullOrEmpty(s) ? " " : (s.Length <= max ? s : s[..(max - 1)] + "…");

    /// <summary>
    /// The settings are saved first, then the alert service is told to apply them.
    /// </summary>
    private void Persist() { _store.Save(_settings); _alerts.ApplySettings(); }

    /// <summary>Takes the saved alert settings into the shared instance (a settings import wrote them) and applies them.</summary>
    public void ReloadSettings()
    {
        var s = _store.Load();
        (_settings.ToastsEnabled, _settings.AutoRelaunchEnabled, _settings.MaxRelaunchAttempts, _settings.RelaunchWindowMinutes) =
            (s.ToastsEnabled, s.AutoRelaunchEnabled, s.MaxRelaunchAttempts, s.RelaunchWindowMinutes);
        _alerts.ApplySettings();
    }

    /// <summary>Raised when the tray icon is left-clicked or a balloon is clicked (the main window is shown as well).</summary>
    public event Action? NotificationClicked;

#if WINDOWS
    private static System.Drawing.Icon LoadIcon()
    {
        try
        {
            // ProcessPath can be null or empty. Any extraction failure falls back to the stock
            // application icon.
            var path = Environment.ProcessPath;
            if (!string.IsNullOrEmpty(path))
            {
                var ic = System.Drawing.Icon.ExtractAssociatedIcon(path);
                if (ic != null) return ic;
            }
        }
        catch { }
        return System.Drawing.SystemIcons.Application;
    }

    /// <summary>IToastNotifier.SetAttention — the count the window badge shows.
    /// The icon swap only runs when the count changes; the tooltip carries the number.</summary>
    public void SetAttention(int count)
    {
        // The count is stored before the null check so that a value pushed before Start is
        // replayed once the icon exists.
        _pending = count;
        // The early return on an unchanged count avoids re-setting the tooltip and icon on every
        // push; _attention starts at 0, so a first count of 0 does nothing.
        if (_icon is null || count == _attention) return;
        _attention = count;
        try
        {
            var baseText = Loc("AppShell_GarteTroControl", "GarteTro");
            // The tooltip is rebuilt on every count change, while the dot bitmap is created once
            // and reused.
            _icon.Text = VALNOTRA.Desktop.ViewModels.TrayAttention.Tooltip(k => LocalizationResourceManager.Current[k], baseText, count);
            _plainIcon ??= LoadIcon();
            if (VALNOTRA.Desktop.ViewModels.TrayAttention.ShowDot(count))
            {
                _dotIcon ??= WithDot(_plainIcon);
                _icon.Icon = _dotIcon;
            }
            else _icon.Icon = _plainIcon;
        }
        catch (Exception ex) { GameInstanceService.Log("Tray attention update failed: " + ex.Message); }
    }

    /// <summary>App icon with a red dot on a dark ring in the top-right corner.
    /// The temporary HICON is released right after cloning.</summary>
    private static System.Drawing.Icon WithDot(System.Drawing.Icon plain)
    {
        using var bmp = new System.Drawing.Bitmap(32, 32);
        using (var g = System.Drawing.Graphics.FromImage(bmp))
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.DrawIcon(plain, new System.Drawing.Rectangle(0, 0, 32, 32));
            using var ring = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(21, 19, 28));
            using var red = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(0xE0, 0x5A, 0x5A));
            // The dark 16×16 ring sits in the top-right quarter, and the 10×10 red dot is inset 3
            // px on each side so a 3 px ring shows around it.
            g.FillEllipse(ring, 16, 0, 16, 16);
            g.FillEllipse(red, 19, 3, 10, 10);
        }
        // GetHicon creates an unmanaged handle the Icon does not own; the clone copies the image
        // so the handle can be destroyed in finally without invalidating the result.
        IntPtr h = bmp.GetHicon();
        try { return (System.Drawing.Icon)System.Drawing.Icon.FromHandle(h).Clone(); }
        finally { DestroyIcon(h); }
    }

    // ===================================================================================
    //  Foreground probe
    // ===================================================================================

    /// <summary>True when the main window is the visible, unminimised foreground window (HWND queries).</summary>
    public static bool IsMainWindowInFront()
    {
        try
        {
            var pv = Microsoft.Maui.Controls.Application.Current?.Windows.FirstOrDefault()?.Handler?.PlatformView;
            // Any failure, or a window that is not a WinUI window, counts as not in front.
            if (pv is not Microsoft.UI.Xaml.Window win) return false;
            var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(win);
            return IsWindowVisible(hwnd) && !IsIconic(hwnd) && GetForegroundWindow() == hwnd;
        }
        catch { return false; }
    }
#endif

    /// <summary>Restore + activate the single main window (no rebuild; covers minimize-to-tray).</summary>
    public static void ShowMainWindow()
    {
        MainThread.BeginInvokeOnMainThread(ShowMainWindowCore);
    }

    /// <summary>Shows the main window on the main thread; true if that happened before the timeout.</summary>
    public static async Task<bool> ShowMainWindowAsync(TimeSpan timeout)
    {
        // RunContinuationsAsynchronously keeps the awaiting code off the main thread's dispatch
        // callback. With a timeout, the restore may still happen after false is returned.
        var completed = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        MainThread.BeginInvokeOnMainThread(() => { ShowMainWindowCore(); completed.TrySetResult(true); });
        return await Task.WhenAny(completed.Task, Task.Delay(timeout)) == completed.Task;
    }

#if WINDOWS
    private static void ShowMainWindowCore()
    {
        try
        {
            var pv = Microsoft.Maui.Controls.Application.Current?.Windows.FirstOrDefault()?.Handler?.PlatformView;
            if (pv is not Microsoft.UI.Xaml.Window win) return;
            var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(win);
            // The window is restored first, because activation alone does not un-minimise it.
            // SetForegroundWindow then tries to bring it to the front.
            ShowWindow(hwnd, SW_RESTORE);
            win.Activate();
            SetForegroundWindow(hwnd);
        }
        catch {  }
    }

    private void HideIconForExit()
    {
        var icon = _icon;
        // The icon is only hidden, not disposed, so a cancelled exit can show it again.
        if (icon != null) icon.Visible = false;
    }

    private void RestoreIconAfterCancelledExit()
    {
        var icon = _icon;
        if (icon != null) icon.Visible = true;
    }

    private void RemoveIcon()
    {
        // Interlocked.Exchange lets ProcessExit, UnhandledException and Dispose all call this
        // while only the first caller hides and disposes the icon; later callers see null and
        // return.
        var icon = Interlocked.Exchange(ref _icon, null);
        if (icon is null) return;
        try { icon.Visible = false; } catch { }
        try { icon.Dispose(); } catch { }
    }

    public void Dispose()
    {
        // The alert service is disposed before the icon is removed.
        _alerts.Dispose();
        RemoveIcon();
        _dotIcon?.Dispose(); _dotIcon = null;   // plainIcon is the app's own ref — never dispose
    }
#endif
}
