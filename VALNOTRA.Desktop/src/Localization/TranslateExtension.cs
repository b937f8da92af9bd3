/*
 * Produces a one-way binding to the shared manager's indexer, so a key such as Nav_Dashboard
 * becomes the path [Nav_Dashboard] and its text refreshes whenever the locale changes.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;

namespace VALNOTRA.Desktop.Localization;

/// <summary>
/// XAML 静态绑定扩展：<c>{loc:Translate Key=Nav_Dashboard}</c>。
/// 绑定源固定为 <see cref="LocalizationResourceManager.Current"/>。
/// </summary>
[ContentProperty(nameof(Key))]
[AcceptEmptyServiceProvider]
public sealed class TranslateExtension : IMarkupExtension<BindingBase>
{
    public string Key { get; set; } = string.Empty;

    public BindingBase ProvideValue(IServiceProvider serviceProvider)
    {
        return new Binding
        {
            Mode = BindingMode.OneWay,
            Path = "[" + Key + "]",
            Source = LocalizationResourceManager.Current,
        };
    }

    /// <summary>
    /// The untyped interface member just forwards to the typed one.
    /// </summary>
    object IMarkupExtension.ProvideValue(IServiceProvider serviceProvider) => ProvideValue(serviceProvider);
}
