using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace VALNOTRA.API.Paths;

/// <summary>The Bradetro repo's directory and file names in one place.</summary>
/// <remarks>
/// The repo was forked from OgreBot and still carries some names from it: the legacy script save folder is
/// <c>OgreSave</c>, the legacy config folder is <c>Config\OgreBot</c>, and several data files are read under
/// their <c>Ogre</c> names. So those strings live here once, a file read under its original name is found
/// under its shipped name too (<see cref="ResolveFile"/>), and the two user-data folders are copied to their
/// new names (only when the target does not exist) by <see cref="MigrateUserData"/>.
/// </remarks>
internal static class BradetroFolders
{
    /// <summary>How the Bradetro repo names a few files that also exist under their OgreBot name.</summary>
    public static readonly IReadOnlyDictionary<string, string> FileAliases =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            // original name -> the repo's shipped name.
            ["EQ2OgreDepotResourceInformation.json"] = "EQ2BradetroDepotResourceInformation.json",
            ["Ogrebots_Guild_Hall.json"] = "Huanbots_Guild_Hall.json",
            ["OgreBot_Guild_Hall.json"] = "BradetroBot_Guild_Hall.json",
            ["OgreBot_Guild_Hall2.json"] = "BradetroBot_Guild_Hall2.json",
            ["OgreBot_Guild_Hall3.json"] = "BradetroBot_Guild_Hall3.json",
        };

    /// <summary>Each user-data folder's pre-rename name, paired with its current (Bradetro) name.</summary>
    public static readonly IReadOnlyList<KeyValuePair<string, string>> UserDataRenames = new[]
    {
        new KeyValuePair<string, string>(LegacyUserConfigName, UserConfigName),
        new KeyValuePair<string, string>(LegacyUserSaveName, UserSaveName),
    };

    /// <summary><c>&lt;install&gt;/Scripts/Bradetro/EQ2</c> - the repo's <c>assets/ys-content/Scripts/Bradetro/EQ2</c> tree.</summary>
    public const string ContentEq2 = @"Scripts\Bradetro\EQ2";

    /// <summary><c>&lt;install&gt;/Scripts/Bradetro/EQ2/UI</c> - nested script pages.</summary>
    public const string UiPages = @"Scripts\Bradetro\EQ2\UI";

    /// <summary><c>&lt;install&gt;/Scripts/EQ2BradetroBot</c> - the BradetroBot script folder.</summary>
    public const string BotData = @"Scripts\EQ2BradetroBot";

    /// <summary><c>&lt;install&gt;/Scripts/EQ2BradetroCommon</c> - the BradetroBot common folder.</summary>
    public const string CommonData = @"Scripts\EQ2BradetroCommon";

    /// <summary><c>&lt;install&gt;/Scripts/EQ2BradetroHarvest</c> - the BradetroBot harvest data folder.</summary>
    public const string HarvestData = @"Scripts\EQ2BradetroHarvest";

    /// <summary>The content repo root that <see cref="RepoPath"/> joins a content-relative path onto.</summary>
    public const string RepoContentRoot = @"assets/ys-content";

    /// <summary>The current name of the script save folder.</summary>
    public const string UserSaveName = "BradetroSave";

    /// <summary>The current name of the seed/template config folder.</summary>
    public const string UserConfigName = @"Config\Bradetro";

    /// <summary>The pre-rename name of <see cref="UserSaveName"/>.</summary>
    public const string LegacyUserSaveName = "OgreSave";

    /// <summary>The pre-rename name of <see cref="UserConfigName"/>.</summary>
    public const string LegacyUserConfigName = @"Config\OgreBot";

    /// <summary>
    /// A path under <see cref="ContentEq2"/>; with no parts, the folder itself.
    /// </summary>
    public static string Content(params string[] parts) => Join(ContentEq2, parts);

    /// <summary>A path under <c>Scripts\Bradetro\EQ2\UI</c> - <c>UiPages</c>.</summary>
    public static string Ui(params string[] parts) => Join(UiPages, parts);

    /// <summary>A path under the BradetroBot script folder, <c>Scripts\EQ2BradetroBot</c>.</summary>
    public static string Bot(params string[] parts) => Join(BotData, parts);

    /// <summary>A path under the BradetroBot common folder, <c>Scripts\EQ2BradetroCommon</c>.</summary>
    public static string Common(params string[] parts) => Join(CommonData, parts);

    /// <summary>A path under the BradetroBot harvest data folder, <c>Scripts\EQ2BradetroHarvest</c>.</summary>
    public static string Harvest(params string[] parts) => Join(HarvestData, parts);

    /// <summary>
    /// A content-relative path' position in the repo, <c>assets/ys-content/&lt;path&gt;</c> -
    /// <c>RepoPath(@"Scripts\Bradetro\EQ2\EQ2BradetroContentSetup.js")</c> is
    /// <c>assets/ys-content/Scripts/Bradetro/EQ2/EQ2BradetroContentSetup.js</c>.
    /// </summary>
    public static string RepoPath(string contentRelative) =>
        $"{RepoContentRoot}/{contentRelative.Replace('\\', '/')}";

    /// <summary>
    /// The <c>&lt;install&gt;/Scripts/&lt;path&gt;</c> portion of a content-relative path, with forward
    /// slashes and a leading <c>Scripts/</c> removed.
    /// </summary>
    public static string UnderScripts(string contentRelative)
    {
        var relative = contentRelative.Replace('\\', '/');
        // Only one leading "Scripts/" is removed, with case ignored. For example,
        // @"Scripts\Bradetro\EQ2\UI" gives "Bradetro/EQ2/UI", while a path without the prefix only has its
        // slashes flipped.
        return relative.StartsWith("Scripts/", StringComparison.OrdinalIgnoreCase) ? relative.Substring("Scripts/".Length) : relative;
    }

    /// <summary>
    /// The repo's shipped name for a content file read under its original name - full paths and bare
    /// names both. Names not in <see cref="FileAliases"/> come back unchanged.
    /// </summary>
    public static string ShippedName(string path)
    {
        if (string.IsNullOrEmpty(path)) return path;
        // The +1 turns "no separator" (-1) into 0, so a bare name is looked up whole. Mixed
        // separators work too: for "a\b/OgreBot_Guild_Hall.json" the separator index is 4, and
        // "a\b/" is kept in front of "BradetroBot_Guild_Hall.json".
        int separator = Math.Max(path.LastIndexOf('\\'), path.LastIndexOf('/')) + 1;
        return FileAliases.TryGetValue(path.Substring(separator), out var shipped)
            ? path.Substring(0, separator) + shipped
            : path;
    }

    /// <summary>
    /// <paramref name="path"/> if that file exists, otherwise its shipped twin (see
    /// <see cref="FileAliases"/>) if that one exists.
    /// </summary>
    /// <remarks>When neither exists, or on any error, <paramref name="path"/> comes back.</remarks>
    public static string ResolveFile(string path)
    {
        try
        {
            if (string.IsNullOrEmpty(path) || File.Exists(path)) return path;
            var twin = ShippedName(path);
            // ShippedName returns the very same string instance when no alias matches, so the
            // reference check skips a second File.Exists on an unchanged path.
            return !ReferenceEquals(twin, path) && File.Exists(twin) ? twin : path;
        }
        catch
        {
            return path;
        }
    }

    /// <summary>
    /// Reverse of <see cref="FileAliases"/> - a shipped file name, with or without its extension, -> the
    /// original name in the same form. Other names come back unchanged.
    /// </summary>
    public static string OriginalName(string fileName)
    {
        if (string.IsNullOrEmpty(fileName)) return fileName;
        foreach (var alias in FileAliases)
        {
            if (string.Equals(alias.Value, fileName, StringComparison.OrdinalIgnoreCase)) return alias.Key;
            // The match without an extension returns the original name without its extension too.
            // For example, "BradetroBot_Guild_Hall" gives "OgreBot_Guild_Hall". A full-name match is
            // checked first for each entry.
            if (string.Equals(Path.GetFileNameWithoutExtension(alias.Value), fileName, StringComparison.OrdinalIgnoreCase))
                return Path.GetFileNameWithoutExtension(alias.Key);
        }
        return fileName;
    }

    /// <summary>
    /// These hold the current names until MigrateUserData records a result. Reads before that
    /// point, or after an early return, use the Bradetro names.
    /// </summary>
    private static string _userConfig = UserConfigName;
    private static string _userSave = UserSaveName;

    /// <summary>The seed/template config folder name this process reads - <see cref="UserConfigName"/>, or the legacy one while the rename has not (yet) succeeded.</summary>
    public static string UserConfig => Volatile.Read(ref _userConfig);

    /// <summary>The script save folder name this process uses - <see cref="UserSaveName"/>, or the legacy one while the rename has not (yet) succeeded.</summary>
    public static string UserSave => Volatile.Read(ref _userSave);

    /// <summary><c>&lt;the config folder&gt;\&lt;parts…&gt;</c>, under whichever name <see cref="UserConfig"/> has right now.</summary>
    public static string UserConfigPath(params string[] parts) => Join(UserConfig, parts);

    /// <summary>
    /// Copies the two user-data folders from their pre-Bradetro names (only while the Bradetro name is free) and
    /// records what the process should read from then on. Best-effort: a failed copy leaves the legacy
    /// name in effect, an empty <paramref name="userDataDir"/> leaves everything alone.
    /// </summary>
    public static void MigrateUserData(string userDataDir, Action<string>? log)
    {
        // An empty directory returns without writing either field, so the effective names stay as
        // they were.
        if (string.IsNullOrEmpty(userDataDir)) return;

        try
        {
            var oldConfig = Path.Combine(userDataDir, Native(LegacyUserConfigName));
            var newConfig = Path.Combine(userDataDir, Native(UserConfigName));
            var settled = MigrateFolder(oldConfig, newConfig, log);
            // MigrateFolder returns one of its two argument strings. Comparing full paths, with
            // trailing separators trimmed and case ignored, decides which one it was.
            Volatile.Write(ref _userConfig, SameDir(settled, oldConfig) ? LegacyUserConfigName : UserConfigName);

            var oldSave = Path.Combine(userDataDir, LegacyUserSaveName);
            var newSave = Path.Combine(userDataDir, UserSaveName);
            var settledSave = MigrateFolder(oldSave, newSave, log);
            // The save folder is decided on its own. A failed config copy does not stop the save
            // copy, and each field can end up on a different name.
            Volatile.Write(ref _userSave, SameDir(settledSave, oldSave) ? LegacyUserSaveName : UserSaveName);
        }
        catch (Exception ex)
        {
            // Any exception that reaches this point leaves whichever field was not yet written at
            // its previous value.
            Say(log, $"[paths] user data rename skipped: {ex.Message}");
        }
    }

    /// <summary>
    /// Copies <paramref name="oldDir"/> to <paramref name="newDir"/> through a staging folder, unless
    /// <paramref name="newDir"/> already exists, and returns the folder that holds the data afterwards
    /// (<paramref name="oldDir"/> when the copy failed). The old folder is kept. <paramref name="copy"/>
    /// replaces the tree copy.
    /// </summary>
    public static string MigrateFolder(string oldDir, string newDir, Action<string>? log, Action<string, string>? copy = null)
    {
        try
        {
            if (Directory.Exists(newDir)) return newDir; // already renamed (or seeded by hand)
            // With neither folder present, the Bradetro name is recorded, so a fresh install never
            // uses the legacy name.
            if (!Directory.Exists(oldDir)) return newDir; // fresh install

            // Copy into a sibling first and move the finished tree in, so a half-copied folder never takes the new name.
            var staging = newDir.TrimEnd('\\', '/') + ".copying-" + Environment.ProcessId + "-" + Guid.NewGuid().ToString("N")[..8];
            try
            {
                (copy ?? CopyTree)(oldDir, staging);
                // Moving into place only after the copy has finished keeps a partial tree off the
                // new name. Move throws if newDir appeared in the meantime, and that case is
                // handled in the catch below.
                Directory.Move(staging, newDir);
                Say(log, $"[paths] copied {oldDir} to {newDir} (the old folder is kept)");
                return newDir;
            }
            catch (Exception ex)
            {
                // The staging folder carries a process id and a random suffix, so deleting it here
                // cannot touch another run's staging copy.
                TryDelete(staging);
                // Another process or a user may have created newDir during the copy. Its data
                // wins, and this call's staging copy is discarded.
                if (Directory.Exists(newDir)) return newDir; // appeared while we copied - lose nothing
                Say(log, $"[paths] could not copy {oldDir} to {newDir} ({ex.GetType().Name}: {ex.Message}); reading the old folder");
                return oldDir;
            }
        }
        catch (Exception ex)
        {
            Say(log, $"[paths] rename check failed for {oldDir} ({ex.GetType().Name}); reading the old folder");
            // The old folder is reported only when it alone exists. In every other case the caller
            // is steered to the new name.
            return Directory.Exists(oldDir) && !Directory.Exists(newDir) ? oldDir : newDir;
        }
    }

    /// <summary>Resets the effective folder names to the current ones - so a test asserting the effective values is not fooled by an earlier migration. Not for production use.</summary>
    internal static void ResetEffective() { Volatile.Write(ref _userConfig, UserConfigName); Volatile.Write(ref _userSave, UserSaveName); }

    private static void CopyTree(string src, string dst)
    {
        Directory.CreateDirectory(dst);
        // File.Copy is called without overwrite, which relies on the staging folder being new and
        // empty.
        foreach (var file in Directory.GetFiles(src)) File.Copy(file, Path.Combine(dst, Path.GetFileName(file)));
        foreach (var dir in Directory.GetDirectories(src)) CopyTree(dir, Path.Combine(dst, Path.GetFileName(dir)));
    }

    /// <summary>
    /// A leftover staging folder keeps its ".copying-" name, so it is never read as the migrated
    /// folder.
    /// </summary>
    private static void TryDelete(string dir) { try { if (Directory.Exists(dir)) Directory.Delete(dir, true); } catch { /* leave the debris under its own name */ } }

    private static bool SameDir(string a, string b) =>
        string.Equals(Path.GetFullPath(a).TrimEnd('\\', '/'), Path.GetFullPath(b).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Exceptions thrown by the log callback are swallowed, so logging cannot abort or change a
    /// migration result.
    /// </summary>
    private static void Say(Action<string>? log, string line) { try { log?.Invoke(line); } catch { } }

    /// <summary>
    /// With no parts, or a null array, the root is returned as it is.
    /// </summary>
    private static string Join(string root, string[] parts) =>
        parts is { Length: > 0 } ? Path.Combine(new[] { Native(root) }.Concat(parts).ToArray()) : Native(root);

    /// <summary>A constant written with <c>\</c>, in this platform's separators.</summary>
    private static string Native(string path) => path.Replace('\\', Path.DirectorySeparatorChar);
}
