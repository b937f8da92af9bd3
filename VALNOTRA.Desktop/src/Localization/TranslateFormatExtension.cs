/*
 * Builds a one-way MultiBinding whose first child reads the localized template through the
 * manager's indexer and whose further children read argument values from the binding context.
 * LocFormatConverter turns booleans into localized yes/no text, passes unset values as null, and
 * hands the template and arguments to LocFormat.Format. A locale change refreshes the template
 * child, so the whole text is converted again.
 */
using System.Globalization;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;

namespace VALNOTRA.Desktop.Localization;

/// <summary>
/// XAML 多参格式绑定：<c>{loc:TranslateFormat Key=Fmt.X, Path=., Path2=Model.A,Path3=Model.B}</c>。
/// 本地化字符串可含 <c>{0}</c>、<c>{1}</c>。
/// </summary>
[ContentProperty(nameof(Key))]
[AcceptEmptyServiceProvider]
public sealed class TranslateFormatExtension : IMarkupExtension<BindingBase>
{
    public string Key { get; set; } = string.Empty;

    public string Path { get; set; } = ".";

    public string Path2 { get; set; } = string.Empty;

    public string Path3 { get; set; } = string.Empty;

    public string Path4 { get; set; } = string.Empty;

    public string Path5 { get; set; } = string.Empty;

    public string Path6 { get; set; } = string.Empty;

    public string Path7 { get; set; } = string.Empty;

    public BindingBase ProvideValue(IServiceProvider serviceProvider)
    {
        MultiBinding mb = new()
        {
            Mode = BindingMode.OneWay,
            Converter = LocFormatConverter.Instance,
        };
        mb.Bindings.Add(new Binding("[" + Key + "]", BindingMode.OneWay, source: LocalizationResourceManager.Current));
        mb.Bindings.Add(new Binding(Path, BindingMode.OneWay));
        // Extra paths are taken in order and stop at the first empty one, so with Path2 set, Path3
        // empty and Path4 set, only Path2 is bound; this allows seven arguments, {0} through {6}.
        string[] extra = [Path2, Path3, Path4, Path5, Path6, Path7];
        foreach (string p in extra)
        {
            if (string.IsNullOrEmpty(p))
            {
                break;
            }

            mb.Bindings.Add(new Binding(p, BindingMode.OneWay));
        }

        return mb;
    }

    object IMarkupExtension.ProvideValue(IServiceProvider serviceProvider) => ProvideValue(serviceProvider);
}

/// <summary>首值为格式模板，其余为实参；布尔实参在界面内映射为是/否。</summary>
internal sealed class LocFormatConverter : IMultiValueConverter
{
    public static readonly LocFormatConverter Instance = new();

    public object Convert(object[] values, Type targetType, object? parameter, CultureInfo culture)
    {
        if (values is null || values.Length == 0)
        {
            return string.Empty;
        }

        string? format = values[0] as string;

        // There is one slot per value after the template, so values[1] fills {0} and values[2]
        // fills {1}; a lone template gives an empty array.
        object?[] args = new object[values.Length - 1];
        for (int i = 1; i < values.Length; i++)
        {
            object? x = values[i];
            // A child binding that has no value yet is passed on as null rather than as the unset
            // marker.
            if (ReferenceEquals(x, BindableProperty.UnsetValue))
            {
                x = null;
            }

            if (x is bool b)
            {
                x = LocalizationResourceManager.Current[b ? "Common_Yes" : "Common_No"];
            }

            args[i - 1] = x;
        }

        return LocFormat.Format(format, args);
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
