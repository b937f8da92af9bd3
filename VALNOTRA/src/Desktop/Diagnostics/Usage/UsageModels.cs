using System.Text.Json.Serialization;

namespace VALNOTRA.Desktop.Diagnostics.Usage;

/// <summary>
/// The only counter, duration, and error-area names the product writes. The aggregate is a set of
/// bounded maps, so allowing a free-form name at the write site would let one careless caller grow
/// the file without limit and put operator input into a support bundle. Anything not in these lists
/// is dropped at the record point, and the lists are what the report format documents.
/// </summary>
public static class UsageNames
{
    /// <summary>
    /// Count and duration names share strings such as "app.start". They live in separate maps in
    /// UsageDay, so they never collide.
    /// </summary>
    public const string AppStart = "app.start";
    public const string LaunchSquad = "launch.squad";
    public const string LaunchCharacter = "launch.character";
    public const string ReportOpened = "report.opened";
    public const string ReportSent = "report.sent";

    /// <summary>How long the app took to become usable, and a launch end to end.</summary>
    public const string DurAppStart = "app.start";
    public const string DurLaunchSquad = "launch.squad";
    public const string DurLaunchCharacter = "launch.character";

    /// <summary>Error areas, the same granularity the report UI offers to choose.</summary>
    public const string ErrLaunch = "launch";
    public const string ErrUi = "ui";
    public const string ErrReport = "report";
    public const string ErrLink = "link";
    public const string ErrOther = "other";

    /// <summary>
    /// These lists are the allow-list. A new constant that is not added here is dropped at the
    /// record point.
    /// </summary>
    public static readonly IReadOnlyList<string> Counts = [AppStart, LaunchSquad, LaunchCharacter, ReportOpened, ReportSent];
    public static readonly IReadOnlyList<string> Durations = [DurAppStart, DurLaunchSquad, DurLaunchCharacter];
    public static readonly IReadOnlyList<string> ErrorAreas = [ErrLaunch, ErrUi, ErrReport, ErrLink, ErrOther];
}

/// <summary>
/// A duration's aggregate. "How slow is launch for this person" is answered with a total and a
/// count (average) and the worst one (tail), which is enough to see a slowdown without keeping a
/// sample per event or any history a person can be re-identified from.
/// </summary>
public sealed class UsageDuration
{
    /// <summary>
    /// The short JSON names are the file format. Renaming one would drop that value from files
    /// already written.
    /// </summary>
    [JsonPropertyName("n")] public long Count { get; set; }
    /// <summary>
    /// For example, launches of 2000, 3000 and 7000 ms store n 3, totalMs 12000 and maxMs 7000,
    /// giving an average of 4000 ms. A reader must guard against n of 0.
    /// </summary>
    [JsonPropertyName("totalMs")] public long TotalMs { get; set; }
    [JsonPropertyName("maxMs")] public long MaxMs { get; set; }
}

/// <summary>Everything recorded on one UTC day, by name.</summary>
public sealed class UsageDay
{
    /// <summary>
    /// Sorted maps keep the serialized key order stable, so rewriting unchanged data produces the
    /// same file.
    /// </summary>
    [JsonPropertyName("counts")] public SortedDictionary<string, long> Counts { get; set; } = new();
    [JsonPropertyName("durations")] public SortedDictionary<string, UsageDuration> Durations { get; set; } = new();
    /// <summary>Error counts by the area the error came from, never by message.</summary>
    [JsonPropertyName("errors")] public SortedDictionary<string, long> Errors { get; set; } = new();
}

/// <summary>
/// The local usage aggregate: one entry per UTC day, persisted between runs. A day is kept rather
/// than a running total so "the last N days" is a selection and not a reconstruction, and so the
/// same file answers both "what was today" and a week's trend without keeping an event log.
/// </summary>
public sealed class UsageDocument
{
    /// <summary>
    /// A file without "schema" reads as 1, because the deserializer keeps the initializer's value.
    /// </summary>
    [JsonPropertyName("schema")] public int Schema { get; set; } = 1;
    [JsonPropertyName("days")] public SortedDictionary<string, UsageDay> Days { get; set; } = new();
}
