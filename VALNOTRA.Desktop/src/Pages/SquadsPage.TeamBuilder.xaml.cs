/*
 * Edits an ordered list of team rows, where each row is a character name with optional star and
 * potential values, and starts external automation scripts for that team. The list is read from
 * one preference string when the page is built. Each move, delete or clear writes it straight back
 * through PersistAndSync. Presets are saved and loaded as JSON files holding the same row strings.
 * Two flags keep handlers apart: _operating blocks overlapping handlers, and _running marks a
 * script run, which SetRunning also shows by locking the action buttons. Script runs share one
 * cancellation source, which OnDisappearing cancels.
 */
using System.Collections.ObjectModel;
using System.IO;
using Microsoft.Maui.Controls;
using VALNOTRA.Desktop.Core.Sinan;
using VALNOTRA.Desktop.Services;
using VALNOTRA.Control.Automation;

namespace VALNOTRA.Desktop.Pages;

/// <summary>
/// 小队阵容构筑页：干员行编辑 → 星级/潜能 → 保存/载入模板 → 发车动作。
/// </summary>
[global::Microsoft.Maui.Controls.Xaml.XamlFilePath("Pages\\SquadsPage.xaml")]
public partial class SquadsPage : ContentPage
{
    // ---------------------------------------------------------------------
    // 状态与数据
    // ---------------------------------------------------------------------

    private ObservableCollection<LaunchRow> _rows = [];
    /// <summary>
    /// Exists only while a script handler is running. It is created before the run and disposed and
    /// cleared in that handler's finally block.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Set only through SetRunning. Edit handlers check it to refuse changes while a script runs.
    /// </summary>
    private bool _running;
    /// <summary>
    /// Guard against re-entry, because async void handlers can be clicked again while an earlier
    /// one is still awaiting a dialog or script. Each handler that sets it clears it in a finally
    /// block.
    /// </summary>
    private bool _operating;

    // ---------------------------------------------------------------------
    // 构造与生命周期
    // ---------------------------------------------------------------------

    public SquadsPage()
    {
        // Must run before RefreshRows, because CardList is created by the XAML load.
        InitializeComponent();
        // Fills the list from the stored preference, or from the three built-in rows when nothing
        // is stored.
        RefreshRows();
    }

    // ---------------------------------------------------------------------
    // 行编辑（干员 / 星级 / 潜能 / 保存）
    // ---------------------------------------------------------------------

    private void RefreshRows()
    {
        // The stored format is rows joined by '|', each row being "name[,stars[,potential]]".
        var raw = Preferences.Get(PrefKeys.TeamOrder_2, string.Empty);
        // A blank or missing preference falls back to three default rows. After a clear-all, which
        // stores an empty string, the next page construction therefore shows these defaults again.
        var rawList = String.IsNullOrWhiteSpace(raw)
            ? new List<string> { "银灰,5,0", "能天使,5,3", "艾雅法拉,5,3" }
            : raw.Split('|').Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
        // Replaces the collection outright, so both BindingContext and the list's ItemsSource must
        // be pointed at the new instance.
        _rows = new ObservableCollection<LaunchRow>(rawList.Select(LaunchRow.FromRaw));
        BindingContext = _rows;
        CardList.ItemsSource = _rows;
    }

    /// <summary>
    /// Turns the rows back into the preference string. Stars are written whenever either value is
    /// set, so the potential keeps its position. Example: stars 5 with no potential gives "银灰,5",
    /// no stars with potential 3 gives "能天使,,3", and neither gives just "能天使". Rows whose trimmed
    /// name is blank, "(空)" or "空" are dropped, and so are absent from the stored list on the next
    /// load.
    /// </summary>
    private void PersistAndSync()
    {
        var actions = _rows.Select(r =>
        {
            var f = r.Character.Trim();
            if (string.IsNullOrWhiteSpace(f) || f == "(空)" || f == "空") return string.Empty;
            var parts = new List<string> { f };
            if (r.Stars.HasValue || r.Potential.HasValue)
                parts.Add(r.Stars?.ToString() ?? string.Empty);
            if (r.Potential.HasValue) parts.Add(r.Potential.Value.ToString());
            return string.Join(",", parts);
        }).Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
        Preferences.Set(PrefKeys.TeamOrder_2, string.Join("|", actions));
    }

    /// <summary>
    /// Saves after an inline edit of a row field. It does not check _running or _operating.
    /// </summary>
    private void OnRowFieldCompleted(object? sender, EventArgs e)
    {
        PersistAndSync();
    }

    private async void OnUpClicked(object? sender, EventArgs e)
    {
        // A second click during a move is ignored without a message. A click during a script run
        // gets an alert instead.
        if (_operating) return;
        if (_running)
        {
            await DisplayAlertAsync("提示", "发车任务执行中，禁止改请求。", "确认");
            return;
        }
        // The row comes from the button's CommandParameter, so a button without a bound LaunchRow
        // does nothing.
        if (sender is not Button btn || btn.CommandParameter is not LaunchRow row) return;
        var idx = _rows.IndexOf(row);
        // An index of -1 means the row is not in the list, and 0 means it is already first.
        // Neither can move up.
        if (idx <= 0) return;
        _operating = true;
        try
        {
            // ObservableCollection.Move raises a move notification, so the list view reorders in
            // place before the new order is saved.
            _rows.Move(idx, idx - 1);
            PersistAndSync();
        }
        finally { _operating = false; }
    }

    private async void OnDownClicked(object? sender, EventArgs e)
    {
        if (_operating) return;
        if (_running)
        {
            await DisplayAlertAsync("提示", "发车任务执行中，禁止改请求。", "确认");
            return;
        }
        if (sender is not Button btn || btn.CommandParameter is not LaunchRow row) return;
        var idx = _rows.IndexOf(row);
        // Rejects a row that is not found or that is already last. For example, with 3 rows, index
        // 2 cannot move down.
        if (idx < 0 || idx >= _rows.Count - 1) return;
        _operating = true;
        try
        {
            _rows.Move(idx, idx + 1);
            PersistAndSync();
        }
        finally { _operating = false; }
    }

    private async void OnDeleteClicked(object? sender, EventArgs e)
    {
        if (_operating) return;
        if (_running)
        {
            await DisplayAlertAsync("提示", "发车任务执行中，禁止改请求。", "确认");
            return;
        }
        if (sender is not Button btn || btn.CommandParameter is not LaunchRow row) return;
        // Asks for confirmation before any state changes. Cancelling returns with _operating still
        // false.
        if (!await DisplayAlertAsync("删除", $"删除 {row.Character}？", "确认", "取消")) return;
        _operating = true;
        try
        {
            // Removes the exact row instance that was passed, not a row matched by name, so
            // duplicate names are handled correctly.
            _rows.Remove(row);
            PersistAndSync();
            await DisplayAlertAsync("成功", "已删除。", "确认");
        }
        finally { _operating = false; }
    }

    private async void OnClearAllClicked(object? sender, EventArgs e)
    {
        if (_operating) return;
        if (_running)
        {
            await DisplayAlertAsync("提示", "发车任务执行中，禁止改请求。", "确认");
            return;
        }
        // Confirmation comes first. Clearing then leaves the visible list empty and stores an
        // empty preference.
        if (!await DisplayAlertAsync("确认", "清除全部请求？", "确认", "取消")) return;
        _operating = true;
        try
        {
            _rows.Clear();
            PersistAndSync();
            await DisplayAlertAsync("成功", "已清除至推荐配置。", "确认");
        }
        finally { _operating = false; }
    }

    // ---------------------------------------------------------------------
    // 行模板（分隔线 + 干员 / 阶段 / 消息）
    // ---------------------------------------------------------------------

    private DataTemplate CreateRowTemplate() => new(() =>
    {
        // Each row is a hairline separator above a three-column grid of name, stage text and
        // message, with widths in the ratio 2:2:3.
        var stack = new VerticalStackLayout { Spacing = 0 };
        stack.Children.Add(new BoxView { Style = FindStyle("Hairline") });

        var grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(new GridLength(2, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(2, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(3, GridUnitType.Star))
            },
            ColumnSpacing = 12,
            Padding = new Thickness(0, 8)
        };

        var name = new Label { Style = FindStyle("RowName"), VerticalOptions = LayoutOptions.Center };
        // Bindings are by property name, so each generated row reads its values from the LaunchRow
        // set as its BindingContext.
        name.SetBinding(Label.TextProperty, nameof(LaunchRow.Character));
        grid.Add(name, 0);

        var stage = new Label { Style = FindStyle("RowDetail"), VerticalOptions = LayoutOptions.Center };
        stage.SetBinding(Label.TextProperty, nameof(LaunchRow.StageText));
        grid.Add(stage, 1);

        var message = new Label { Style = FindStyle("Hint"), VerticalOptions = LayoutOptions.Center };
        message.SetBinding(Label.TextProperty, nameof(LaunchRow.Message));
        grid.Add(message, 2);

        stack.Children.Add(grid);
        return stack;
    });

    /// <summary>
    /// Looks up the key in the page's resources first and then in the application resources. It
    /// returns null when the key is missing or the value is not a Style, which leaves the view with
    /// its default look.
    /// </summary>
    private Style? FindStyle(string key)
    {
        if (Resources.TryGetValue(key, out var value)) return value as Style;
        if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out value)) return value as Style;
        return null;
    }

    // ---------------------------------------------------------------------
    // 请求表保存/载入（Personal_Preset）
    // ---------------------------------------------------------------------

    private async void OnTplLoadClicked(object? sender, EventArgs e)
    {
        // Only file names are offered. The chosen name is recombined with the preset directory
        // below. A missing preset directory reads as an empty one.
        var files = !Directory.Exists(Ys.PersonalPresetDir) ? Array.Empty<string>() : new DirectoryInfo(Ys.PersonalPresetDir)
            .EnumerateFiles("*.json")
            .Select(f => f.Name).ToArray();
        // An empty folder and a missing folder both end here.
        if (files.Length == 0)
        {
            await DisplayAlertAsync("提示", "Personal_Preset 为空。", "确认");
            return;
        }
        var res = await DisplayActionSheetAsync("发车顺序模板", "取消", null, files);
        // The action sheet returns either the text of the cancel button or null when it is
        // dismissed, and both end the load with no change.
        if (res == null || res == "取消") return;
        var path = Path.Combine(Ys.PersonalPresetDir, res);
        if (!File.Exists(path)) return;
        var json = File.ReadAllText(path);
        // Any parse error, any non-array "actions" value, and any non-string item (GetString
        // throws on one) is caught, and the user sees the same format alert shown for a missing
        // "actions" property.
        try
        {
            var root = System.Text.Json.JsonDocument.Parse(json).RootElement;
            if (root.TryGetProperty("actions", out var list))
            {
                var raws = new List<string>();
                foreach (var item in list.EnumerateArray())
                    raws.Add(item.GetString() ?? string.Empty);
                // Blank entries are dropped before parsing. The new collection replaces the
                // current rows and is then persisted, so the loaded preset becomes the stored
                // order.
                _rows = new ObservableCollection<LaunchRow>(raws.Where(r => !string.IsNullOrWhiteSpace(r)).Select(LaunchRow.FromRaw));
                BindingContext = _rows;
                CardList.ItemsSource = _rows;
                PersistAndSync();
                await DisplayAlertAsync("成功", $"已载入：{res}", "确认");
                return;
            }
        }
        catch { }
        await DisplayAlertAsync("提示", "发车顺序模板格式不正确。", "确认");
    }

    private async void OnTplSaveClicked(object? sender, EventArgs e)
    {
        // Serialises rows in the same way as PersistAndSync, except that only blank and "(空)"
        // names are dropped here.
        var actions = _rows.Select(r =>
        {
            var f = r.Character.Trim();
            if (string.IsNullOrWhiteSpace(f) || f == "(空)") return string.Empty;
            var parts = new List<string> { f };
            if (r.Stars.HasValue || r.Potential.HasValue)
                parts.Add(r.Stars?.ToString() ?? string.Empty);
            if (r.Potential.HasValue) parts.Add(r.Potential.Value.ToString());
            return string.Join(",", parts);
        }).Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
        if (actions.Count == 0)
        {
            await DisplayAlertAsync("提示", "没有可保存的动作。", "确认");
            return;
        }
        // The name is used as the file name with ".json" added. File.WriteAllText overwrites a
        // preset of the same name without asking.
        var name = await DisplayPromptAsync("保存发车顺序模板", "模板名称（不含扩展名）：", initialValue: "");
        if (string.IsNullOrWhiteSpace(name)) return;
        var path = Path.Combine(Ys.PersonalPresetDir, name + ".json");
        // Written as {"actions": [...]}, which is the shape OnTplLoadClicked reads back.
        var obj = new { actions = actions.ToArray() };
        var json = System.Text.Json.JsonSerializer.Serialize(obj, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
        try
        {
            File.WriteAllText(path, json);
        }
        catch (Exception ex)
        {
            await DisplayAlertAsync("失败", "保存失败：" + ex.Message, "确认");
            return;
        }
        await DisplayAlertAsync("成功", $"已保存至：{name}.json", "确认");
    }

    // ---------------------------------------------------------------------
    // 切第二队
    // ---------------------------------------------------------------------

    private async void OnSwitchTeam2Clicked(object? sender, EventArgs e)
    {
        // Unlike the edit handlers, script handlers refuse both while a script is running and
        // while another operation is in progress.
        if (_running || _operating)
        {
            await DisplayAlertAsync("提示", "任务执行中，请等待完成。", "确认");
            return;
        }
        _operating = true;
        // Locks the three action buttons, and marks the run so that the edit handlers refuse
        // changes.
        SetRunning(true);
        _cts = new CancellationTokenSource();
        StatusLabel.Text = "正在切换第二队...";
        try
        {
            // Runs the named script with the shared token, which OnDisappearing can cancel. A
            // failure shows the exit code the script returned.
            var result = await global::VALNOTRA.Desktop.Core.YsControl.RunHands.RunAsync("42_建阵容_切核心", _cts.Token);
            var msg = result.IsSuccess
                ? "已切换到第二队"
                : $"切换失败\n\n退出码：{result.ExitCode}";
            StatusLabel.Text = msg;
            await DisplayAlertAsync(result.IsSuccess ? "成功" : "失败", msg, "确认");
        }
        catch (Exception ex) { StatusLabel.Text = ex.Message; await DisplayAlertAsync("失败", ex.Message, "确认"); }
        finally
        {
            // Runs on success, failure, exception and cancellation alike, so the buttons and flags
            // are always restored.
            SetRunning(false);
            _cts?.Dispose();
            _cts = null;
            _operating = false;
        }
    }

    // ---------------------------------------------------------------------
    // 完成后置
    // ---------------------------------------------------------------------

    private async void OnCompleteClicked(object? sender, EventArgs e)
    {
        if (_running || _operating)
        {
            await DisplayAlertAsync("提示", "任务执行中，请等待完成。", "确认");
            return;
        }
        _operating = true;
        SetRunning(true);
        _cts = new CancellationTokenSource();
        StatusLabel.Text = "正在执行完成后置...";
        try
        {
            // Same flow as switching teams, but with a different script name.
            var result = await global::VALNOTRA.Desktop.Core.YsControl.RunHands.RunAsync("51_发车_任务后", _cts.Token);
            var msg = result.IsSuccess
                ? "完成后置已执行"
                : $"执行失败\n\n退出码：{result.ExitCode}";
            StatusLabel.Text = msg;
            await DisplayAlertAsync(result.IsSuccess ? "成功" : "失败", msg, "确认");
        }
        catch (Exception ex) { StatusLabel.Text = ex.Message; await DisplayAlertAsync("失败", ex.Message, "确认"); }
        finally
        {
            SetRunning(false);
            _cts?.Dispose();
            _cts = null;
            _operating = false;
        }
    }

    // ---------------------------------------------------------------------
    // 全执行（到达发车页执行争锋代理）
    // ---------------------------------------------------------------------

    private async void OnFullCompetitionClicked(object? sender, EventArgs e)
    {
        // Refuses to start when there are no rows, before even checking the busy flags.
        if (_rows.Count == 0)
        {
            await DisplayAlertAsync("提示", "请求为空。", "确认");
            return;
        }
        if (_running || _operating)
        {
            await DisplayAlertAsync("提示", "任务执行中，请等待完成。", "确认");
            return;
        }

        var ok = await DisplayAlertAsync("确认", "导航至发车页并执行争锋代理？", "确认", "取消");
        if (!ok) return;

        _operating = true;
        SetRunning(true);
        _cts = new CancellationTokenSource();
        StatusLabel.Text = "正在导航至发车页...";
        try
        {
            // The second script runs only if the first one succeeds. An early return here still
            // passes through the finally block, which restores the buttons.
            var navResult = await global::VALNOTRA.Desktop.Core.YsControl.RunHands.RunAsync("41_发车_到发车页", _cts.Token);
            if (!navResult.IsSuccess)
            {
                await DisplayAlertAsync("失败", $"导航失败\n\n退出码：{navResult.ExitCode}", "确认");
                return;
            }
            StatusLabel.Text = "正在执行争锋代理...";
            // Uses the same token, so cancelling between the two steps also stops the second one.
            var result = await global::VALNOTRA.Desktop.Core.YsControl.RunHands.RunAsync("43_发车_争锋策略", _cts.Token);
            var msg = result.IsSuccess
                ? "全执行已完成"
                : $"执行失败\n\n退出码：{result.ExitCode}";
            StatusLabel.Text = msg;
            await DisplayAlertAsync(result.IsSuccess ? "成功" : "失败", msg, "确认");
        }
        catch (Exception ex) { StatusLabel.Text = ex.Message; await DisplayAlertAsync("失败", ex.Message, "确认"); }
        finally
        {
            SetRunning(false);
            _cts?.Dispose();
            _cts = null;
            _operating = false;
        }
    }

    // ---------------------------------------------------------------------
    // 跳转远程（记录跳转来源路由）
    // ---------------------------------------------------------------------

    private async void OnRemoteEntry(object? sender, EventArgs e)
    {
        if (_running || _operating)
        {
            await DisplayAlertAsync("提示", "任务执行中，请等待完成。", "确认");
            return;
        }
        _operating = true;
        try
        {
            // Records the current Shell route only when the first window hosts a Shell with a
            // current item that RouterHelper can resolve to a non-blank route.
            if (Application.Current?.Windows.Count > 0
                && Application.Current.Windows[0].Page is Shell shell
                && shell.CurrentItem != null
                && RouterHelper.GetRoute(shell.CurrentItem) is string route
                && !String.IsNullOrWhiteSpace(route))
            {
                // Slashes at both ends are trimmed before storing. For example, "//squads/" is
                // stored as "squads".
                Preferences.Set(global::VALNOTRA.Desktop.Services.PrefKeys.PendingSrc, route.Trim('/'));
                Microsoft.Maui.Controls.Shell.SetTabBarIsVisible(this, false);
                await Shell.Current.GoToAsync("remote");
            }
            else
            {
                // When no route can be found, navigation still happens, but nothing is recorded.
                Microsoft.Maui.Controls.Shell.SetTabBarIsVisible(this, false);
                await Shell.Current.GoToAsync("remote");
            }
        }
        catch (Exception ex)
        {
            await DisplayAlertAsync("失败", "跳转失败：" + ex.Message, "确认");
        }
        finally { _operating = false; }
    }

    /// <summary>
    /// Changes only the three script buttons. The edit buttons are not disabled and instead check
    /// _running themselves.
    /// </summary>
    private void SetRunning(bool running)
    {
        _running = running;
        var c = Color.FromRgba("#989e87");
        var d = Color.FromRgba("#fdf6cf");
        BtnSwitchTeam2.BackgroundColor = running ? c : d;
        BtnSwitchTeam2.IsEnabled = !running;
        BtnComplete.BackgroundColor = running ? c : d;
        BtnComplete.IsEnabled = !running;
        BtnFull.BackgroundColor = running ? c : d;
        BtnFull.IsEnabled = !running;
    }

    protected override void OnDisappearing()
    {
        // Signals any running script through its token. The reference is dropped at once, so a
        // handler that is still running sees null in its finally block.
        _cts?.Cancel();
        _cts = null;
        base.OnDisappearing();
    }
}
