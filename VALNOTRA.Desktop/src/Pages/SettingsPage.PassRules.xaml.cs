/*
 * Holds the pass-rule settings page: three option types each pair an integer value passed to the
 * engine with display text, and the page exposes observable collections that its XAML binds to.
 * The page serves as its own binding context, so collection changes reach the UI without a
 * separate view model. Edit mode is read from the "EditMode" configuration entry and is false when
 * no configuration is loaded.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Forms;
using Microsoft.Extensions.Configuration;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Controls;
using VALNOTRA.Desktop.Models;
using VALNOTRA.Desktop.Services;

namespace VALNOTRA.Desktop.Pages;

/// <summary>滚动条检测种类选项。</summary>
public class ScrollBarTypeOption
{
    /// <summary>传递给引擎 ScrollBarType 的整数值。</summary>
    public int TypeValue { get; set; }

    /// <summary>显示在 Checker 选项名称列的文本。</summary>
    public string DisplayName { get; set; } = "";
}

/// <summary>勾选框检测种类选项（控件类型 0-3）。</summary>
public class CheckerKindOption
{
    /// <summary>传递给引擎 CheckerKind 的整数值。</summary>
    public int KindValue { get; set; }

    /// <summary>显示在参数列头部按钮的文本。</summary>
    public string DisplayName { get; set; } = "";
}

/// <summary>通过检测种类选项（SE Polling 枚举）。</summary>
public class StartLogicOption
{
    /// <summary>传递给引擎 SEPolling 的整数值。</summary>
    public int KindValue { get; set; }

    /// <summary>显示在参数列头部按钮的文本。</summary>
    public string DisplayName { get; set; } = "";
}

/// <summary>配置页面。显示编辑模式开关、通过判定规则列表和 Checker 列表；
/// 当编辑模式关闭时，新增/编辑/删除按钮隐藏并禁用。</summary>
public partial class SettingsPage : ContentPage, ITabPage
{
    /// <summary>通过判定规则列表（双向绑定）。</summary>
    public ObservableCollection<PassRule> Rules { get; } = [];
    /// <summary>
    /// Script view models bound alongside the rules; starts empty like the other collections.
    /// </summary>
    public ObservableCollection<ScriptViewModel> EventScripts { get; } = [];
    /// <summary>
    /// Rule-kind choices offered to the bindings; starts empty.
    /// </summary>
    public ObservableCollection<PassRuleKindOption> RuleKinds { get; } = new();

    /// <summary>GUI 新增的 Checker 列表（存储为 UserCheckers）。</summary>
    public ObservableCollection<CheckerViewModel> Checkers { get; } = [];

    // ── ITabPage ──

    /// <summary>页面标签。</summary>
    public string Title => "⚙️ 设置";

    /// <inheritdoc />
    public event Action? ActivationChanged;

    /// <summary>触发 <see cref="ActivationChanged"/> 事件。</summary>
    public void RaiseActivationChanged() => ActivationChanged?.Invoke();

    public SettingsPage()
    {
        InitializeComponent();
        // Setting the page as its own binding context makes XAML paths such as Rules and Checkers
        // resolve against this instance's properties.
        BindingContext = this;
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
    }

    public void OnPageActivated()
    {
    }

    // ── 编辑模式 ──

    public static bool IsEditMode => App.Config?.GetSection("EditMode")?.Get<bool>() ?? false;
}
