/*
 * Stores the UI language as a single normalized tag in a text file under a per-user data
 * directory. Load prefers the file's content and falls back to the YS_LOCALE environment variable,
 * while Save normalizes before writing. Both ignore IO errors, and every return passes through
 * Normalize, so callers only ever get "en" or "zh-Hans".
 */
using System;
using System.IO;

namespace VALNOTRA.Desktop.Localization;

public static class UiLocaleStore
{
    public const string Default = "en";
    public const string UserDirEnvVar = "YS_USER_DIR";
    public const string LocaleEnvVar = "YS_LOCALE";
    public const string FileName = "ui-locale.txt";

    public static string UserDataDir()
    {
        string? local = null;
        // A failure here is ignored; a blank result falls back to LOCALAPPDATA, and the overload
        // falls back again to the temp path.
        try { local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData); }
        catch { }
        if (string.IsNullOrWhiteSpace(local))
            local = Environment.GetEnvironmentVariable("LOCALAPPDATA");
        return UserDataDir(Environment.GetEnvironmentVariable(UserDirEnvVar), local);
    }

    public static string UserDataDir(string? userDirOverride, string? localAppData)
    {
        // A non-blank override is used as given after trimming, with no "GarteTro\UserData"
        // appended.
        if (!string.IsNullOrWhiteSpace(userDirOverride))
            return userDirOverride.Trim();
        // Example: with no override and a blank localAppData, this yields the temp path plus
        // GarteTro\UserData.
        return Path.Combine(string.IsNullOrWhiteSpace(localAppData) ? Path.GetTempPath() : localAppData,
            "GarteTro", "UserData");
    }

    public static string FilePath() => Path.Combine(UserDataDir(), FileName);

    public static string Normalize(string? tag)
    {
        if (string.IsNullOrWhiteSpace(tag))
            return Default;
        tag = tag.Trim();
        // Matching is case-insensitive after trimming, so " ZH " maps to "zh-Hans"; any other tag,
        // such as "fr" or "en-US", becomes Default.
        if (string.Equals(tag, "zh-Hans", StringComparison.OrdinalIgnoreCase))
            return "zh-Hans";
        if (string.Equals(tag, "zh-hans", StringComparison.OrdinalIgnoreCase))
            return "zh-Hans";
        if (string.Equals(tag, "zh", StringComparison.OrdinalIgnoreCase))
            return "zh-Hans";
        if (string.Equals(tag, "en", StringComparison.OrdinalIgnoreCase))
            return "en";
        return Default;
    }

    public static string Load()
    {
        try
        {
            var path = FilePath();
            if (File.Exists(path))
            {
                var t = File.ReadAllText(path);
                // A blank file, like a read error, falls through to the environment variable.
                if (!string.IsNullOrWhiteSpace(t))
                    return Normalize(t);
            }
        }
        catch { }

        return Normalize(Environment.GetEnvironmentVariable(LocaleEnvVar));
    }

    public static string Save(string tag)
    {
        var norm = Normalize(tag);
        try
        {
            var dir = UserDataDir();
            // If creating the directory or writing the file fails, the normalized tag is still
            // returned but is not persisted.
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, FileName), norm);
        }
        catch { }
        return norm;
    }
}
