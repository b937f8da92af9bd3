using VALNOTRA.Desktop.Ic;

namespace VALNOTRA.API.Paths;

/// <summary>The folders every part reads: the user's data folder and the install roots holding <c>Scripts/…</c> content.</summary>
public static class YsPaths
{
    /// <summary>The user data folder; the one rule is <see cref="IcDesktopPaths.UserDataDir()"/>.</summary>
    public static string UserDataDir => IcDesktopPaths.UserDataDir();

    /// <summary>
    /// Existing install roots, first match wins: the app folder, the folder this library was loaded from
    /// (the payload folder inside a game client), and the desktop's Payload folder.
    /// </summary>
    public static IEnumerable<string> ContentRoots
    {
        get
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var dir in new[] { AppContext.BaseDirectory, Path.GetDirectoryName(typeof(YsPaths).Assembly.Location), IcDesktopPaths.DefaultPayloadDir })
            {
                if (string.IsNullOrEmpty(dir)) continue;
                var full = Path.GetFullPath(dir);
                if (Directory.Exists(full) && seen.Add(full)) yield return full;
            }
        }
    }

    /// <summary>
    /// The u1nav mesh folder: YS_U1NAV_DIR when set ("env"), else the first content root holding
    /// <c>data/navmesh</c> ("content"), else that folder under the user data folder ("default").
    /// </summary>
    public static YsNavMeshProbe ResolveU1NavDir()
    {
        var env = Environment.GetEnvironmentVariable("YS_U1NAV_DIR");
        if (!string.IsNullOrWhiteSpace(env)) return new YsNavMeshProbe(env.Trim(), "env", Directory.Exists(env.Trim()));
        var rel = Path.Combine("data", "navmesh");
        foreach (var root in ContentRoots)
            if (Directory.Exists(Path.Combine(root, rel))) return new YsNavMeshProbe(Path.Combine(root, rel), "content", true);
        var dflt = Path.Combine(UserDataDir, rel);
        return new YsNavMeshProbe(dflt, "default", Directory.Exists(dflt));
    }
}

/// <summary>Where the nav meshes are looked for, which rule chose it, and whether it exists.</summary>
public sealed record YsNavMeshProbe(string ResolvedPath, string Source, bool Present);
