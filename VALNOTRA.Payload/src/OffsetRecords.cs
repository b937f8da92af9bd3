namespace VALNOTRA.EQ2.Memory;

// Records the offset phases hand to PayloadHealth (the phases themselves run with the game engine).

/// <summary>The game build check: whether the build is known, and whether the offsets match it.</summary>
public sealed class OffsetBuildCheck
{
    public bool Known { get; init; }
    public bool Match { get; init; }
    public string LiveBuild { get; init; }
    public string ValidatedBuild { get; init; }
    public string Message { get; init; } = "";
}

/// <summary>Counts of one accessor sweep.</summary>
public sealed class OverlayCounts
{
    public int Match { get; init; }
    public int Drift { get; init; }
    public int NotFound { get; init; }
    public int Ambiguous { get; init; }
    public int Derived { get; init; }
    public int CarriedDrift { get; init; }
}

public static class OffsetAccessorApplier
{
    public sealed record Change(string Field, ulong OldValue, ulong NewValue);

    public sealed class AppliedChanges
    {
        public List<Change> Changes { get; } = new();
    }
}

public static class DataGlobalApplier
{
    public sealed record Change(string Field, long OldRva, long NewRva);

    public sealed class AppliedRvas
    {
        public List<Change> Changes { get; } = new();
    }
}

/// <summary>A published offset value that did not hold on this client.</summary>
public sealed record PublishedHealDisagreement(string Field, long Published, long? Now, string How);

public sealed class PublishedHealOutcome
{
    public bool Confirmed { get; init; }
    public int Checked { get; init; }
    public IReadOnlyList<PublishedHealDisagreement> Disagreements { get; init; } = Array.Empty<PublishedHealDisagreement>();
}
