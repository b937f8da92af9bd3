namespace VALNOTRA.Scripting.Runtime;

/// <summary>Finds a script file the way `run` names it: with or without its .iss suffix.</summary>
public static class RunScriptService
{
    private static readonly string[] Suffixes = { "", ".iss" };

    /// <summary>The full path of an existing script: <paramref name="script"/> as is when rooted,
    /// else under <paramref name="baseDir"/>; null when none exists.</summary>
    public static string ResolvePath(string script, string baseDir)
    {
        if (string.IsNullOrWhiteSpace(script)) return null;
        if (!Path.IsPathRooted(script) && string.IsNullOrEmpty(baseDir)) return null;
        var p = Path.IsPathRooted(script) ? script : Path.Combine(baseDir, script);
        foreach (var suffix in Suffixes)
            if (File.Exists(p + suffix)) return Path.GetFullPath(p + suffix);
        return null;
    }
}
