/*
 * Replaces each ShellContent's template with one that asks the service provider for the page type,
 * creating a new instance when the type is not registered. Whether a page is reused therefore
 * depends on its registration lifetime. The page type is read by reflection from the template's
 * non-public Type property. When that yields null, the original template stays and a log line is
 * written.
 */
using System.Reflection;

namespace VALNOTRA.Desktop.Services;

/// <summary>Shell 页缓存：把每个 ShellContent 的 DataTemplate 换成从 services 取页，
/// 取不到时再新建实例；页类型由模板的 Type 反射读出。</summary>
public static class ShellPageCache
{
    // ElementTemplate.Type 为 internal：反射读取模板对应的页类型。
    private static Type? TemplateType(DataTemplate t) =>
        typeof(ElementTemplate).GetProperty("Type", BindingFlags.NonPublic | BindingFlags.Instance)
            ?.GetValue(t) as Type;

    public static void KeepPages(Shell shell, IServiceProvider? services)
    {
        if (services == null) return;
        foreach (var item in shell.Items)
            foreach (var section in item.Items)
                foreach (var content in section.Items)
                {
                    if (content.ContentTemplate is not { } tpl) continue;
                    var type = TemplateType(tpl);
                    if (type == null)
                    {
                        DesktopLog.Default.Info("nav", "page cache: no page type for route " + content.Route
                            + ", that page is rebuilt on every visit");
                        continue;
                    }
                    // type is a fresh local for each loop iteration, so every template resolves
                    // its own page type.
                    content.ContentTemplate = new DataTemplate(() => services.GetService(type) ?? Activator.CreateInstance(type)!);
                }
    }
}
