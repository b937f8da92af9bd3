/*
 * Serves every UI string from one shared instance that looks keys up in the embedded AppStrings
 * resources for a single active culture. XAML markup extensions and converters bind to its
 * indexer. SetLocale swaps the culture and raises one PropertyChanged with no property name, so
 * every such binding re-reads its text. The culture is en until SetLocale picks another.
 */
using System.ComponentModel;
using System.Globalization;
using System.Resources;

namespace VALNOTRA.Desktop.Localization;

/// <summary>
/// 全局 UI 文案入口：读取 <c>Resources.Strings.AppStrings</c> 按当前 <see cref="CurrentCulture"/> 解析。
/// 切换界面语言时调用 <see cref="SetLocale"/>，并通知所有索引器绑定刷新。
/// </summary>
public sealed class LocalizationResourceManager : INotifyPropertyChanged
{
    public static LocalizationResourceManager Current { get; } = new();

    readonly ResourceManager _rm = new(
        "VALNOTRA.Desktop.Resources.Strings.AppStrings",
        typeof(LocalizationResourceManager).Assembly);

    CultureInfo _culture = new("en");

    LocalizationResourceManager()
    {
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public CultureInfo CurrentCulture => _culture;

    /// <summary>
    ///     当前界面语言 Tag（如 <c>en</c>、<c>zh-CN</c>）；区域名为空时回退为 <c>en</c>。
    /// </summary>
    public string CurrentLocale =>
        _culture.Name.Length > 0 ? _culture.Name : "en";

    public string this[string key]
    {
        get
        {
            // A null key yields an empty string and an empty key returns itself; neither reaches
            // the resource lookup.
            if (string.IsNullOrEmpty(key))
            {
                return key ?? string.Empty;
            }

            try
            {
                // ResourceManager already falls back through parent cultures to the neutral
                // resources, and an empty result is treated the same as a missing one.
                string? s = _rm.GetString(key, _culture);
                if (!string.IsNullOrEmpty(s))
                {
                    return s;
                }

                // 当前语言缺键时回退到 Invariant 资源。
                string? inv = _rm.GetString(key, CultureInfo.InvariantCulture);
                if (!string.IsNullOrEmpty(inv))
                {
                    return inv;
                }
            }
            catch (MissingManifestResourceException)
            {
            }
            catch (MissingSatelliteAssemblyException)
            {
            }

            // 都找不到时显示 key 本身。
            return key;
        }
    }

    public void SetLocale(string? tag)
    {
        string id = UiLocaleStore.Normalize(tag);
        // An ordinal match against CurrentLocale makes a repeat call a no-op that raises no event;
        // an invariant culture reports en here because its Name is empty.
        if (string.Equals(id, CurrentLocale, StringComparison.Ordinal))
        {
            return;
        }

        CultureInfo next;
        try
        {
            next = id == "en" ? new CultureInfo("en") : new CultureInfo(id);
        }
        catch (CultureNotFoundException)
        {
            next = CultureInfo.InvariantCulture;
        }

        _culture = next;
        // null 表示所有属性（含索引器）都已变化。
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
    }
}
