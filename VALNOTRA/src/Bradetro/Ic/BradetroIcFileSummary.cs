using System.Text.Json;

namespace VALNOTRA.Bradetro.Ic;

/// <summary>One instance file as the store lists it.</summary>
public sealed class BradetroIcFileEntry
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Group { get; init; } = "";
    public bool Shipped { get; init; }
    public string Path { get; init; } = "";
    public long Bytes { get; init; }
    public DateTime ModifiedUtc { get; init; }
}

/// <summary>Where a file came from: its <c>provenance</c> block (derivedFrom is stamped by FileStore.Duplicate).</summary>
public sealed class BradetroIcProvenance
{
    public string? Family { get; set; }
    public string? SourceFile { get; set; }
    public string? Author { get; set; }
    public string? Version { get; set; }
    public string? DerivedFrom { get; set; }

    /// <summary>The block of a file's JSON, or null when the file has none. <paramref name="author"/> fills a block without one.</summary>
    public static BradetroIcProvenance? Read(string json, string? author)
    {
        using var doc = JsonDocument.Parse(json, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
        if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
        JsonElement p = default;
        foreach (var prop in doc.RootElement.EnumerateObject())
            if (string.Equals(prop.Name, "provenance", StringComparison.OrdinalIgnoreCase)) p = prop.Value;
        if (p.ValueKind != JsonValueKind.Object) return author == null ? null : new BradetroIcProvenance { Author = author };
        string? S(JsonElement o, string key) => o.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        var from = p.TryGetProperty("derivedFrom", out var d) && d.ValueKind == JsonValueKind.Object ? S(d, "name") ?? S(d, "id") : null;
        return new BradetroIcProvenance
        {
            Family = S(p, "family"), SourceFile = S(p, "sourceFile"), Author = S(p, "author") ?? author,
            Version = S(p, "version"), DerivedFrom = from,
        };
    }
}

/// <summary>What the library shows about one file (see <see cref="IBradetroIcFormat.Summarize"/>).</summary>
public sealed class BradetroIcFileSummary
{
    public int Executable { get; set; }
    public int Total { get; set; }
    public int Errors { get; set; }
    public int Warnings { get; set; }
    public int Unmapped { get; set; }
    public int Manual { get; set; }
    public int Consequential { get; set; }
    public string? Zone { get; set; }
    public string? Problem { get; set; }
    public string? Title { get; set; }
    public string? Difficulty { get; set; }
    public string? Expansion { get; set; }
    /// <summary>(id, kind, path, note) per dry-run row.</summary>
    public List<(string, string, string, string)> Outline { get; set; } = new();
    public BradetroIcProvenance? Provenance { get; set; }
    public SortedDictionary<string, int> UnmappedKinds { get; set; } = new(StringComparer.Ordinal);
}

/// <summary>The ys.instance/1 format: parse, dry-run against a classifier, count.</summary>
public sealed class BradetroIcYsInstanceFormat : IBradetroIcFormat
{
    private readonly Func<IcStep, IcStepSupport> _classify;

    /// <param name="classify">Null classifies by <see cref="BradetroIcStepCatalog.HasLiveMapping"/>; unmapped steps are manual.</param>
    public BradetroIcYsInstanceFormat(Func<IcStep, IcStepSupport>? classify) => _classify = classify ?? DefaultClassify;

    public string FilePattern => "*" + BradetroIcFileStore.Suffix;

    public static IcStepSupport DefaultClassify(IcStep s) =>
        s.Kind == IcStepKind.Unmapped ? IcStepSupport.ManualStep(s.Args.Get("reason") ?? "")
        : BradetroIcStepCatalog.HasLiveMapping(s) ? IcStepSupport.Yes() : IcStepSupport.No("no live mapping");

    public BradetroIcFileSummary Summarize(string json, string label)
    {
        var file = IcParser.Parse(json, label);
        var report = IcDryRun.Report(file, _classify);
        var s = new BradetroIcFileSummary
        {
            Executable = report.Executable, Total = report.Total, Manual = report.Manual, Consequential = report.Consequential,
            Errors = file.Validation.Errors.Count, Warnings = file.Validation.Warnings.Count,
            Problem = file.Validation.Errors.FirstOrDefault(),
            Zone = file.Zone, Title = file.Name, Difficulty = file.Difficulty, Expansion = file.Expansion,
        };
        foreach (var r in report.Rows)
        {
            if (r.ManualKind != null)
            {
                s.Unmapped++;
                s.UnmappedKinds[r.ManualKind] = s.UnmappedKinds.GetValueOrDefault(r.ManualKind) + 1;
            }
            s.Outline.Add((r.StepId ?? "", r.Kind ?? "", r.Path ?? "", r.Support.Executable ? "" : r.Support.Reason ?? ""));
        }
        // A file that does not parse as JSON has no provenance to read.
        try { s.Provenance = BradetroIcProvenance.Read(json, file.Author); } catch (JsonException) { }
        return s;
    }
}
