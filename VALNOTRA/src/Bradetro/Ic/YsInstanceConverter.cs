using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace VALNOTRA.Bradetro.Ic;

public sealed class YsConvertResult
{
    /// <summary>Where the converted file goes, relative to the user root ("name.ysinstance.json").</summary>
    public string OutRelPath { get; init; } = "";
    public JsonObject Document { get; init; } = new();
}

/// <summary>
/// JB project to ys.instance/1. No JB step has an engine mapping here, so every step is carried over as a
/// manual <c>unmapped</c> step holding the original step verbatim; the run pauses on each and shows it.
/// </summary>
public static class YsInstanceConverter
{
    public static YsConvertResult ConvertJb(IcJbInstance jb, string convertedOn)
    {
        ArgumentNullException.ThrowIfNull(jb);
        var name = BradetroIcFileStore.BaseName(jb.SourceRelPath);
        var steps = new JsonArray();
        foreach (var s in jb.Steps)
        {
            var type = s is JsonObject o && o["type"] is JsonValue tv && tv.TryGetValue<string>(out var t) ? t : "?";
            steps.Add(new JsonObject
            {
                ["do"] = "unmapped", ["kind"] = type, ["reason"] = "no engine mapping for JB step type `" + type + "`",
                ["source"] = s?.DeepClone(),
            });
        }
        steps.Add(new JsonObject { ["do"] = "zoneOut", ["op"] = "none" });
        var doc = new JsonObject
        {
            ["schema"] = IcParser.YsInstanceSchema,
            ["zone"] = jb.HeaderString("zone") ?? jb.HeaderString("name") ?? name,
            ["variants"] = new JsonArray(),
            ["steps"] = steps,
            ["provenance"] = new JsonObject
            {
                ["family"] = "jb", ["sourceFile"] = jb.SourceRelPath, ["converted"] = convertedOn,
            },
        };
        return new YsConvertResult { OutRelPath = name + BradetroIcFileStore.Suffix, Document = doc };
    }

    public static string Serialize(JsonObject document) => document.ToJsonString(new JsonSerializerOptions
    {
        WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    });
}
