/*
 * Supplies a row template that shows each item as a label bound to the item itself, styled with
 * RowName from this view's resources or, failing that, from the application's.
 */
using Microsoft.Maui.Controls;

namespace VALNOTRA.Desktop.Pages.Sections;

/// <summary>
/// 远程控制配置 section。
/// </summary>
public partial class RemoteLinkSection : ContentView
{
    /// <summary>条目模板：文本即条目本身，套用 RowName 样式，14 号字。</summary>
    DataTemplate RowNameTemplate => new(() =>
    {
        Label label = new();
        label.SetBinding(Label.TextProperty, new Binding("."));
        label.Style = Resources.TryGetValue("RowName", out object? style)
            ? (Style)style
            : (Style)Application.Current!.Resources["RowName"];
        label.FontSize = 14;
        return label;
    });
}
