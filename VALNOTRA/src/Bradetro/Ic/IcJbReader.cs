using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace VALNOTRA.Bradetro.Ic;

// One .jb instance, resolved. `Header` is every top-level key *except* `steps`, which
// lives in `Steps`. A file with its own `steps` list is its own base; a file without one
// names its parent in `base_file` and takes the parent's header and steps, with its own
// keys laid over the header.
//
// Fail-loud: a parent that does not resolve or a file that does not parse is an error.
public sealed class IcJbInstance
{
    public JsonObject Header { get; } = new JsonObject();
    public JsonArray Steps { get; set; } = new JsonArray();
    public string SourceRelPath { get; set; }
    public string BaseRelPath { get; set; }   // null when this file is its own base

    /// <summary>
    /// Strings come back as they are, numbers and booleans as their JSON text (3 gives "3", true
    /// gives "true"); a missing key, a null, an object or an array gives null.
    /// </summary>
    public string HeaderString(string key) =>
        Header.TryGetPropertyValue(key, out var v) && v is not null
            ? v.GetValueKind() switch
            {
                JsonValueKind.String => v.GetValue<string>(),
                JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False => v.ToJsonString(),
                _ => null,
            }
            : null;
}

public static class IcJbReader
{
    /// <summary>
    /// Comments and trailing commas are accepted, so hand-edited files still parse.
    /// </summary>
    private static readonly JsonDocumentOptions DocOptions = new()
    {
        CommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

    // Every .json under the root, relative to it, forward slashes, sorted ordinally.
    public static List<string> Enumerate(string root)
    {
        var rels = new List<string>();
        // A null, empty or missing root gives an empty list, not an error.
        if (string.IsNullOrEmpty(root) || !Directory.Exists(root)) return rels;
        var full = Path.GetFullPath(root);
        foreach (var f in Directory.EnumerateFiles(full, "*.json", SearchOption.AllDirectories))
            rels.Add(Rel(full, f));
        rels.Sort(StringComparer.Ordinal);
        return rels;
    }

    /// <summary>
    /// Backslashes become forward slashes, so SourceRelPath and error labels use the same form
    /// Enumerate returns.
    /// </summary>
    public static IcJbInstance ReadFile(string root, string relPath)
        => Read(Path.GetFullPath(root), relPath.Replace('\\', '/'), 0);

    // JSON body from a paste. No root: a `base_file` here is not followed, so the body
    // needs its own `steps` list.
    public static IcJbInstance Parse(string json, string relPath = "<inline>")
    {
        var root = ParseObject(json, relPath);
        var inst = new IcJbInstance { SourceRelPath = relPath };
        Fill(inst, root, overrideOnly: false);
        if (!root.ContainsKey("steps"))
            throw new InvalidDataException(relPath + ": no `steps` list");
        return inst;
    }

    private static IcJbInstance Read(string root, string rel, int depth)
    {
        // Depth 0 is the named file, so it and up to four ancestors are allowed and a fifth
        // throws; this also ends a base_file cycle.
        if (depth > 4)
            throw new InvalidDataException(rel + ": base_file chain too deep");
        var full = Path.Combine(root, rel.Replace('/', Path.DirectorySeparatorChar));
        var obj = ParseObject(File.ReadAllText(full), rel);

        // base_file is followed only when the file has no `steps` of its own; a file with both
        // keeps its own steps, and Fill drops base_file.
        if (obj.TryGetPropertyValue("base_file", out var bf) && bf is not null
            && bf.GetValueKind() == JsonValueKind.String
            && !obj.ContainsKey("steps"))
        {
            // base_file is relative to the *current file's* own directory.
            var baseFull = Path.GetFullPath(Path.Combine(
                Path.GetDirectoryName(full) ?? root,
                bf.GetValue<string>().Replace('\\', Path.DirectorySeparatorChar)));
            // A base_file that escapes the root is a path-traversal vector: refuse it
            // rather than read an arbitrary file a user can name in an instance.
            if (!baseFull.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar,
                                    StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException(rel + ": base_file escapes the instances root");
            // The parent gets a root-relative path, so its own base_file resolves from the
            // parent's directory.
            var baseRel = Rel(root, baseFull);
            var parent = Read(root, baseRel, depth + 1);

            var inst = new IcJbInstance { SourceRelPath = rel, BaseRelPath = baseRel };
            // A JsonNode can have only one parent, so the parent's values are cloned before being
            // attached here; the child's keys then overwrite them in Fill.
            foreach (var kv in parent.Header)
                inst.Header[kv.Key] = kv.Value?.DeepClone();
            inst.Steps = (JsonArray)parent.Steps.DeepClone();
            Fill(inst, obj, overrideOnly: true);
            return inst;
        }

        if (!obj.ContainsKey("steps"))
            throw new InvalidDataException(rel + ": no `steps` list and no `base_file`");
        var own = new IcJbInstance { SourceRelPath = rel };
        Fill(own, obj, overrideOnly: false);
        return own;
    }

    private static void Fill(IcJbInstance inst, JsonObject obj, bool overrideOnly)
    {
        foreach (var kv in obj)
        {
            if (kv.Key == "base_file") continue;   // resolved, not merged
            if (kv.Key == "steps")
            {
                // An override never replaces the parent's step list.
                if (!overrideOnly)
                    inst.Steps = kv.Value as JsonArray
                        ?? throw new InvalidDataException(inst.SourceRelPath + ": `steps` is not a list");
                continue;
            }
            inst.Header[kv.Key] = kv.Value?.DeepClone();
        }
        // This applies to Parse too; a cloned list no longer holds a reference into the parsed
        // document.
        if (!overrideOnly && inst.Steps.Parent is not null)   // taking the live node from `obj`
            inst.Steps = (JsonArray)inst.Steps.DeepClone();
    }

    private static JsonObject ParseObject(string json, string label)
    {
        JsonNode node;
        try { node = JsonNode.Parse(json, null, DocOptions); }
        catch (JsonException e) { throw new InvalidDataException(label + ": invalid JSON: " + e.Message, e); }
        // The text "null" parses to a null node and is rejected here as well.
        if (node is not JsonObject o)
            throw new InvalidDataException(label + ": root is not a JSON object");
        return o;
    }

    private static string Rel(string root, string full)
        => Path.GetRelativePath(root, full).Replace('\\', '/');
}
