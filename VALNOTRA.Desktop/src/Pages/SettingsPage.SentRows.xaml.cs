/*
 * Builds the item template for sent rows on the settings page, binding a text label, a one-unit
 * divider and a usage label to properties of each item.
 */
using Microsoft.Maui.Controls;
using VALNOTRA.Desktop.Diagnostics.Report;
using VALNOTRA.Desktop.Services;

namespace VALNOTRA.Desktop.Pages;

public partial class SettingsPage : ContentPage, ITabPage
{
    /// <summary>
    /// 诊断块中「已发送」条目的行模板：正文，以及仅在有用量信息时显示的分隔线与用量文本。
    /// </summary>
    private static DataTemplate CreateSentRowTemplate()
    {
        // The factory builds fresh controls for each row, and the bindings use property names, so
        // they resolve against that row's binding context.
        return new DataTemplate(() =>
        {
            var line = new Label();
            line.SetBinding(Label.TextProperty, nameof(SentRow.Line));

            var divider = new BoxView { HeightRequest = 1 };
            // The divider and the usage label both bind visibility to HasUsage, so they appear and
            // disappear together.
            divider.SetBinding(VisualElement.IsVisibleProperty, nameof(SentRow.HasUsage));

            var usage = new Label();
            usage.SetBinding(Label.TextProperty, nameof(SentRow.Usage));
            usage.SetBinding(VisualElement.IsVisibleProperty, nameof(SentRow.HasUsage));

            return new VerticalStackLayout
            {
                Children = { line, divider, usage },
            };
        });
    }
}
