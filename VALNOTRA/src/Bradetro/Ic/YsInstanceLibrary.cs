using VALNOTRA.API.Paths;

namespace VALNOTRA.Bradetro.Ic;

/// <summary>The shipped instance library: <c>&lt;app&gt;/data/templates/instances</c> (read-only).</summary>
public static class YsInstanceLibrary
{
    public static readonly string RelativeRoot = Path.Combine("data", "templates", "instances");

    /// <summary>The library folder under <paramref name="appDir"/>, or null when it has none.</summary>
    public static string? Root(string? appDir)
    {
        if (string.IsNullOrWhiteSpace(appDir)) return null;
        var dir = Path.Combine(appDir, RelativeRoot);
        return Directory.Exists(dir) ? dir : null;
    }

    /// <summary>The first content root holding a library, or null.</summary>
    public static string? DefaultRoot() => YsPaths.ContentRoots.Select(Root).FirstOrDefault(r => r != null);

    /// <summary>
    /// A file of the library named by a relative path ("group/Keep.ysinstance.json"), with or without the
    /// suffix, or by its bare name anywhere in the tree. Null when none matches or the name leaves the root.
    /// </summary>
    public static string? Resolve(string? name, string? root)
    {
        if (string.IsNullOrWhiteSpace(name) || string.IsNullOrEmpty(root) || !Directory.Exists(root)) return null;
        var full = Path.GetFullPath(root);
        var prefix = full.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var rel = name.Trim().Replace('\\', '/').Replace('/', Path.DirectorySeparatorChar);
        foreach (var candidate in new[] { rel, rel + BradetroIcFileStore.Suffix })
        {
            var p = Path.GetFullPath(Path.Combine(full, candidate));
            if (p.StartsWith(prefix, StringComparison.Ordinal) && File.Exists(p)) return p;
        }
        var bare = BradetroIcFileStore.BaseName(rel);
        return Directory.EnumerateFiles(full, "*" + BradetroIcFileStore.Suffix, SearchOption.AllDirectories)
            .Order(StringComparer.Ordinal)
            .FirstOrDefault(f => string.Equals(BradetroIcFileStore.BaseName(f), bare, StringComparison.OrdinalIgnoreCase));
    }
}
