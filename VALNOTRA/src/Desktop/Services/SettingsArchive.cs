/*
 * Moves settings JSON between a data directory and a zip archive. Export walks the directory and
 * keeps only the paths that IsExportable accepts. It writes each one through Scrub, which blanks
 * scalar values under any key containing "password". Import reads entries back through the same
 * filter and refuses paths that resolve outside the data directory. When a target file already
 * exists, Import merges in its local password values with KeepPasswords (Collect on the local
 * file, Apply on the incoming one) and copies the file aside before overwriting it.
 */
namespace VALNOTRA.Desktop.Services;

public static class SettingsArchive
{
    /// <summary>
    /// These names are matched against the file name alone and ignore case, so they are excluded in
    /// any folder.
    /// </summary>
    public static readonly string[] ExcludedFiles = { "remote-link.json", "mcp-endpoint.json" };

    public static bool IsExportable(string relativePath)
    {
        // Separators are normalized so that zip entry names and Windows relative paths are tested
        // the same way. For example, "settings.json" and "UserData/a.json" pass, "sub/a.json"
        // fails on its folder, "x.bak.json" fails the .bak check, and "UserData/remote-link.json"
        // fails on its name.
        string p = relativePath.Replace('\\', '/');
        if (!p.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) return false;
        if (p.Contains(".bak", StringComparison.OrdinalIgnoreCase)) return false;
        string name = p[(p.LastIndexOf('/') + 1)..];
        if (ExcludedFiles.Contains(name, StringComparer.OrdinalIgnoreCase)) return false;
        // Only top-level files, or files at any depth under a UserData/ folder, are accepted.
        return p.Count(c => c == '/') == 0 || p.StartsWith("UserData/", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Keys to scrub: anything containing "password".</summary>
    public static int Export(string dataDir, string zipPath)
    {
        // Creates the archive's parent folder and removes any previous archive, so that Create
        // mode starts from a new file.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(zipPath))!);
        if (File.Exists(zipPath)) File.Delete(zipPath);
        int written = 0;
        using var zip = System.IO.Compression.ZipFile.Open(zipPath, System.IO.Compression.ZipArchiveMode.Create);
        // A missing data directory still leaves an empty archive on disk and returns 0.
        if (!Directory.Exists(dataDir)) return 0;
        foreach (var file in Directory.EnumerateFiles(dataDir, "*.json", SearchOption.AllDirectories))
        {
            string rel = Path.GetRelativePath(dataDir, file).Replace('\\', '/');
            if (!IsExportable(rel)) continue;
            string json;
            // Unreadable files are skipped and are not counted.
            try { json = File.ReadAllText(file); } catch { continue; }
            // The writer is disposed at the end of each iteration, which closes the entry before
            // the next one is created, because Create mode allows only one open entry. JSON that
            // Scrub cannot parse becomes an empty entry, and Import later skips it because its
            // length is zero.
            using var writer = new StreamWriter(zip.CreateEntry(rel).Open(), new System.Text.UTF8Encoding(false));
            writer.Write(Scrub(json));
            written++;
        }
        return written;
    }

    /// <summary>
    /// Parses leniently, skipping comments and allowing trailing commas, then blanks password
    /// values in place and re-serializes the result indented. Input that is the JSON null literal
    /// is returned unchanged. Any parse failure returns an empty string.
    /// </summary>
    public static string Scrub(string json)
    {
        try
        {
            var node = System.Text.Json.Nodes.JsonNode.Parse(json, documentOptions: new System.Text.Json.JsonDocumentOptions { CommentHandling = System.Text.Json.JsonCommentHandling.Skip, AllowTrailingCommas = true });
            if (node is null) return json;
            ScrubNode(node);
            return node.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
        }
        catch
        {
            return string.Empty;
        }
    }

    private static void ScrubNode(System.Text.Json.Nodes.JsonNode node)
    {
        switch (node)
        {
            case System.Text.Json.Nodes.JsonObject obj:
                // Keys are copied to a list first because assigning obj[key] during enumeration
                // would break the enumerator. Only scalar values are blanked; an object or array
                // under a password-named key is searched recursively instead.
                foreach (string key in obj.Select(p => p.Key).ToList())
                {
                    if (key.Contains("password", StringComparison.OrdinalIgnoreCase)
                        && obj[key] is System.Text.Json.Nodes.JsonValue)
                        obj[key] = string.Empty;
                    else if (obj[key] is { } child)
                        ScrubNode(child);
                }
                break;
            case System.Text.Json.Nodes.JsonArray arr:
                foreach (var child in arr)
                    if (child is not null) ScrubNode(child);
                break;
        }
    }

    public readonly record struct ImportResult(int Written, int Skipped);

    /// <summary>Write exported JSON over <paramref name="dataDir"/>; files that already exist keep their credential values and are copied aside as .bak-import-* first. Relative paths are confined to dataDir (zip-slip guard); each file written is added to <paramref name="files"/> by its full path.</summary>
    public static ImportResult Import(string zipPath, string dataDir, DateTime nowUtc, ICollection<string>? files = null)
    {
        int written = 0, skipped = 0;
        string stamp = nowUtc.ToString("yyyyMMddHHmmss");
        // The trailing separator makes the prefix check exact, so a sibling folder such as data2
        // cannot pass as being inside data.
        string root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(dataDir)) + Path.DirectorySeparatorChar;
        using var zip = System.IO.Compression.ZipFile.OpenRead(zipPath);
        foreach (var entry in zip.Entries)
        {
            // Zero-length entries include the ones Export wrote when Scrub failed.
            if (entry.Length == 0 || !IsExportable(entry.FullName)) { skipped++; continue; }
            string target = Path.GetFullPath(Path.Combine(dataDir, entry.FullName));
            // An entry such as UserData/../../x.json passes IsExportable but resolves outside
            // root, so it is skipped here.
            if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase)) { skipped++; continue; }
            string json;
            using (var reader = new StreamReader(entry.Open(), System.Text.Encoding.UTF8)) json = reader.ReadToEnd();
            // This only validates the JSON; the original text is what gets written.
            try { System.Text.Json.Nodes.JsonNode.Parse(json); } catch { skipped++; continue; }
            if (File.Exists(target))
            {
                // Local password values win over the imported ones. Then the untouched local file
                // is copied to a .bak-import- name carrying the yyyyMMddHHmmss stamp, replacing
                // any backup made in the same second.
                json = KeepPasswords(json, File.ReadAllText(target));
                File.Copy(target, target + ".bak-import-" + stamp, overwrite: true);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.WriteAllText(target, json, new System.Text.UTF8Encoding(false));
            files?.Add(target);
            written++;
        }
        return new ImportResult(written, skipped);
    }

    /// <summary>An arriving account that already exists locally (matched by AccountName) keeps this data's stored credentials – the import must never wipe a secret on either machine.</summary>
    internal static string KeepPasswords(string imported, string existing)
    {
        try
        {
            // If either text parses to JSON null, or any step throws, the imported text is
            // returned unmodified.
            var incoming = System.Text.Json.Nodes.JsonNode.Parse(imported);
            var current = System.Text.Json.Nodes.JsonNode.Parse(existing);
            if (incoming is null || current is null) return imported;
            // Account names match regardless of case. If several local objects share a name, the
            // last one visited wins.
            var localByName = new Dictionary<string, System.Text.Json.Nodes.JsonObject>(StringComparer.OrdinalIgnoreCase);
            Collect(current, localByName);
            Apply(incoming, localByName);
            return incoming.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
        }
        catch { return imported; }
    }

    /// <summary>
    /// Finds a property by name, ignoring case, and returns it only when it holds a JSON string.
    /// Missing, null, numeric or nested values give null.
    /// </summary>
    private static string? Prop(System.Text.Json.Nodes.JsonObject o, string name) =>
        (o.FirstOrDefault(p => string.Equals(p.Key, name, StringComparison.OrdinalIgnoreCase)).Value
            as System.Text.Json.Nodes.JsonValue)?.TryGetValue<string>(out string? v) == true ? v : null;

    private static void Collect(System.Text.Json.Nodes.JsonNode n, Dictionary<string, System.Text.Json.Nodes.JsonObject> into)
    {
        switch (n)
        {
            case System.Text.Json.Nodes.JsonObject o:
                string? name = Prop(o, "AccountName");
                // Only named objects with at least one password-like key are recorded. Recursion
                // still visits every child, so nested accounts are found too.
                if (name is { Length: > 0 } && o.Any(p => p.Key.Contains("password", StringComparison.OrdinalIgnoreCase)))
                    into[name] = o;
                foreach (var p in o)
                    if (p.Value is not null) Collect(p.Value, into);
                break;
            case System.Text.Json.Nodes.JsonArray arr:
                foreach (var child in arr)
                    if (child is not null) Collect(child, into);
                break;
        }
    }

    private static void Apply(System.Text.Json.Nodes.JsonNode n, Dictionary<string, System.Text.Json.Nodes.JsonObject> from)
    {
        switch (n)
        {
            case System.Text.Json.Nodes.JsonObject o:
                string? name = Prop(o, "AccountName");
                if (name is { Length: > 0 } && from.TryGetValue(name, out var src))
                    foreach (string k in o.Select(p => p.Key).Where(k => k.Contains("password", StringComparison.OrdinalIgnoreCase)).ToList())
                        if (src.FirstOrDefault(p => string.Equals(p.Key, k, StringComparison.OrdinalIgnoreCase)).Key is { } sk
                            && src[sk] is System.Text.Json.Nodes.JsonValue sv)
                            o[k] = sv.DeepClone();
                // The properties are snapshotted because the loop above may have replaced some of
                // them.
                foreach (var p in o.ToList())
                    if (p.Value is not null) Apply(p.Value, from);
                break;
            case System.Text.Json.Nodes.JsonArray arr:
                foreach (var child in arr)
                    if (child is not null) Apply(child, from);
                break;
        }
    }
}
