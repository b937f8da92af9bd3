/*
 * Constructs the squads page, whose layout and bindings come entirely from its XAML markup.
 */
using VALNOTRA.Desktop.Localization;
using VALNOTRA.Desktop.ViewModels;
using Microsoft.Maui.Controls;

namespace VALNOTRA.Desktop.Pages;

/// <summary>
/// 小队列表页。数据绑定 LaunchViewModel（Squads / *Cmd）。
/// </summary>
public partial class SquadsPage : ContentPage
{
    /// <summary>
    /// InitializeComponent must run first so XAML-named elements exist before use.
    /// </summary>
    public SquadsPage() => InitializeComponent();
}
