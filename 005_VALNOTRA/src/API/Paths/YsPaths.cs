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
}
