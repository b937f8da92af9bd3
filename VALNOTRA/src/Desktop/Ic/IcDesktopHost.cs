/*
 * Describes how the desktop hosts the IC page inside a web shell: the virtual host names, the
 * shell page, the known page scripts and the element ids to hide. ScriptOrder picks which scripts
 * load and in what order, and ConfigScript serializes these settings into a JavaScript assignment
 * for the shell.
 */
using System.Text.Json;

namespace VALNOTRA.Desktop.Ic;

public static class IcDesktopHost
{
    public const string PageHost = "huanui.gartetro.example";
    public const string ShellHost = "ichost.gartetro.example";
    public const string ShellFolder = "IcHost";
    public const string ShellPage = "ic-host.html";

    public static string ShellUrl => "https://" + ShellHost + "/" + ShellPage;
    public static string ShellOrigin => "https://" + ShellHost;

    public const string DesktopRootClass = "ys-desktop";
    public const string DesktopStylesheet = "ic-desktop.css";

    public static readonly IReadOnlyList<string> PageScripts = new[]
    {
        "ic.model.js", "ic.graph.js", "ic.flow.js", "ic.route.js", "ic.map.js", "ic.bpgraph.js",
        "ic.blueprint.js", "ic.build.js", "ic.js",
    };

    public static readonly IReadOnlyList<string> HiddenIds = new[]
    {
        "ic-tab-run", "ic-tab-mon", "ic-b-use", "ic-run-btn", "ic-stop-btn", "ic-actions",
        "ic-open-mini", "ic-path",
    };

    /// <summary>
    /// Listed page scripts are kept in their fixed order and only when present, compared
    /// case-insensitively. Every other present "ic.*.js" file is sorted and inserted just before
    /// ic.build.js's slot, even when ic.build.js itself is absent. For example, {ic.js, ic.zeta.js,
    /// ic.alpha.js} gives ic.alpha.js, ic.zeta.js, ic.js.
    /// </summary>
    public static IReadOnlyList<string> ScriptOrder(IEnumerable<string> present)
    {
        var files = new HashSet<string>(present ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        var blueprints = files
            .Where(f => f.StartsWith("ic.", StringComparison.OrdinalIgnoreCase) && f.EndsWith(".js", StringComparison.OrdinalIgnoreCase)
                && !PageScripts.Contains(f, StringComparer.OrdinalIgnoreCase))
            .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
            .ToList();
        var result = new List<string>();
        foreach (var f in PageScripts)
        {
            if (f == "ic.build.js") result.AddRange(blueprints);
            if (files.Contains(f)) result.Add(f);
        }
        return result;
    }

    public static string ConfigScript(IReadOnlyList<string> scripts, string locale, IReadOnlyDictionary<string, string> strings)
    {
        // A blank locale becomes "en". The anonymous property names are serialized as written and
        // become the config keys.
        var cfg = new
        {
            base0 = "https://" + PageHost + "/",
            scripts,
            locale = string.IsNullOrWhiteSpace(locale) ? "en" : locale,
            hide = HiddenIds,
            strings,
            rootClass = DesktopRootClass,
            stylesheet = DesktopStylesheet,
        };
        return "window.__ysIcHost = " + JsonSerializer.Serialize(cfg) + ";";
    }
}
