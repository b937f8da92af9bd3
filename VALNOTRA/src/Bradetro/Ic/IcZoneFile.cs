/*
 * In-memory model of a parsed zone file. IcZoneFile holds zone metadata, entrance and wipe
 * settings, run references, options and five step lists. Each IcStep keeps its args in an
 * IcArgBag, can carry optional repeat, forEach and wait blocks, and can nest child steps.
 * IcValidationResult records every error or warning twice: as a path-prefixed string and as a lint
 * issue. AllSteps flattens only the Enter, Steps and Exit lists; OnWipe and AfterWipe are left
 * out.
 */
using System;
using System.Collections.Generic;

namespace VALNOTRA.Bradetro.Ic;

/// <summary>
/// Case-insensitive key map that also remembers the order in which keys were first added.
/// </summary>
public sealed class IcArgBag
{
    public int Count => _order.Count;
    public void Set(string key, string value)
    {
        // Re-setting a key in any casing overwrites its value but keeps its first position and
        // first spelling. For example, Set("Op","a") followed by Set("op","b") leaves Count 1, and
        // Ordered yields ("Op","b").
        if (!_map.ContainsKey(key)) _order.Add(key);
        _map[key] = value;
    }
    /// <summary>
    /// On a miss this returns false and leaves value at its default, null.
    /// </summary>
    public bool TryGet(string key, out string value) => _map.TryGetValue(key, out value!);
    public string? Get(string key) => _map.TryGetValue(key, out var v) ? v : null;
    public bool Has(string key) => _map.ContainsKey(key);
    public IEnumerable<KeyValuePair<string, string>> Ordered
    {
        // Each key stored in _order is present in _map, so this indexer lookup finds it.
        get { foreach (var k in _order) yield return new KeyValuePair<string, string>(k, _map[k]); }
    }

    private readonly List<string> _order = new();
    private readonly Dictionary<string, string> _map =
        new(StringComparer.OrdinalIgnoreCase);
}

public sealed class IcRepeat
{
    public int? Times { get; set; }
    public string? Until { get; set; }
    public int Max { get; set; }
    public long LimitMs { get; set; }
}

public sealed class IcForEach
{
    public string? Find { get; set; }
    public List<float[]> Spots { get; } = new();
    /// <summary>
    /// Defaults to "it" when the file gives no name.
    /// </summary>
    public string As { get; set; } = "it";
    public int Max { get; set; }
}

public sealed class IcWait
{
    public bool IsFixed { get; set; }
    public string? Condition { get; set; }
    public long LimitMs { get; set; }
    public string? OnTimeout { get; set; }
}

public sealed class IcStep
{
    /// <summary>
    /// Stays Unknown until a parser assigns a kind.
    /// </summary>
    public IcStepKind Kind { get; set; } = IcStepKind.Unknown;
    public string? RawKind { get; set; }
    public string? StepId { get; set; }
    public string? SendTo { get; set; }
    public bool JournalOption { get; set; }
    public int ThrottleMs { get; set; }
    public string? SourcePath { get; set; }
    public string? Branch { get; set; }
    public bool LastNamed { get; set; }

    public string? When { get; set; }
    // "fail" | "proceed" | null (null = context default)
    public string? OnFail { get; set; }
    public IcRepeat? Repeat { get; set; }

    public IcForEach? ForEach { get; set; }

    public IcWait? Wait { get; set; }

    /// <summary>Ordered args (insertion order).</summary>
    public IcArgBag Args { get; } = new();

    /// <summary>
    /// Child steps; Flatten here and the dry-run walk both descend into them.
    /// </summary>
    public List<IcStep> Steps { get; } = new();
}

public sealed class IcZoneFile
{
    /// <summary>
    /// Label used in reports when the file has no name of its own.
    /// </summary>
    public string FileLabel { get; set; } = "<inline>";
    public string Zone { get; set; } = "";
    public string? ZoneShortName { get; set; }
    public IcTravelInfo? Travel { get; set; }
    public List<string> Variants { get; } = new();
    public bool VariantsSpecified { get; set; }

    public float[]? EntranceLoc { get; set; }
    public float EntranceTolerance { get; set; } = 30f;
    public List<float[]> EntranceWalkBack { get; } = new();
    public Dictionary<string, List<float[]>> EntranceSectionWalkBack { get; } =
        new(StringComparer.OrdinalIgnoreCase);
    public string Progression { get; set; } = "sequential";
    public bool Enabled { get; set; } = true;
    public string? Difficulty { get; set; }
    public bool RerunWholeZoneAfterWipe { get; set; }
    public float[]? EntranceReviveLoc { get; set; }
    public int WipeAttempts { get; set; } = 2;
    public bool OffMeshDrop { get; set; }

    public List<IcStep> Enter { get; } = new();
    public List<IcStep> Steps { get; } = new();
    public List<IcStep> Exit { get; } = new();
    public List<IcStep> OnWipe { get; } = new();
    public List<IcStep> AfterWipe { get; } = new();
    public bool OnWipeSpecified { get; set; }
    public bool AfterWipeSpecified { get; set; }

    public string? RunIss { get; set; }
    public string? RunJson { get; set; }
    /// <summary>
    /// True as soon as either reference is set, even to an empty string.
    /// </summary>
    public bool HasRun => RunIss is not null || RunJson is not null;

    public List<string> FileOptions { get; } = new();
    public Dictionary<string, string> Options { get; } =
        new(StringComparer.OrdinalIgnoreCase);

    public string? Expansion { get; set; }
    public string? Author { get; set; }
    public string? Schema { get; set; }
    public string? Name { get; set; }

    /// <summary>
    /// Only an exact, case-sensitive match of the schema string counts.
    /// </summary>
    public bool IsYsInstance => string.Equals(Schema, "ys.instance/1", StringComparison.Ordinal);

    /// <summary>
    /// Appends the first variant when it is non-empty; for example, Zone "Keep" with Variants
    /// ["Hard"] gives "Keep Hard".
    /// </summary>
    public string FullName =>
        Variants.Count > 0 && !string.IsNullOrEmpty(Variants[0])
            ? Zone + " " + Variants[0]
            : Zone;

    public IcValidationResult Validation { get; } = new();

    /// <summary>
    /// Yields lazily, in pre-order, through enter, then steps, then exit, so changing these lists
    /// during enumeration fails.
    /// </summary>
    public IEnumerable<IcStep> AllSteps()
    {
        foreach (var s in Flatten(Enter)) yield return s;
        foreach (var s in Flatten(Steps)) yield return s;
        foreach (var s in Flatten(Exit)) yield return s;
    }

    /// <summary>
    /// Each parent is yielded before its children, recursing to any depth.
    /// </summary>
    private static IEnumerable<IcStep> Flatten(List<IcStep> list)
    {
        foreach (var s in list)
        {
            yield return s;
            if (s.Steps.Count > 0)
                foreach (var c in Flatten(s.Steps))
                    yield return c;
        }
    }
}

public sealed class IcValidationResult
{
    public List<string> Errors { get; } = new();
    public List<string> Warnings { get; } = new();
    public List<IcLintIssue> Issues { get; } = new();

    /// <summary>
    /// Looks only at Errors; warnings never make a result fail.
    /// </summary>
    public bool Ok => Errors.Count == 0;

    /// <summary>
    /// The overloads without an arg pass "" as the arg name.
    /// </summary>
    public void Error(string path, string message) => Error(path, "", message);
    public void Warn(string path, string message) => Warn(path, "", message);

    /// <summary>
    /// Each call appends to both the string list and Issues, so Issues holds errors and warnings
    /// together.
    /// </summary>
    public void Error(string path, string arg, string message)
    {
        Errors.Add(Format(path, message));
        Issues.Add(IcLintIssue.Make(path, arg, "error", message));
    }

    public void Warn(string path, string arg, string message)
    {
        Warnings.Add(Format(path, message));
        Issues.Add(IcLintIssue.Make(path, arg, "warning", message));
    }

    /// <summary>
    /// Same as the string overloads, but the string form comes from m.Full().
    /// </summary>
    public void Error(string path, string arg, IcMsg m)
    {
        Errors.Add(Format(path, m.Full()));
        Issues.Add(IcLintIssue.Make(path, arg, "error", m));
    }

    public void Warn(string path, string arg, IcMsg m)
    {
        Warnings.Add(Format(path, m.Full()));
        Issues.Add(IcLintIssue.Make(path, arg, "warning", m));
    }

    public void Error(string path, IcMsg m) => Error(path, "", m);
    public void Warn(string path, IcMsg m) => Warn(path, "", m);

    /// <summary>
    /// Gives "enter[0]: msg", or just the message when there is no path.
    /// </summary>
    private static string Format(string path, string message) =>
        string.IsNullOrEmpty(path) ? message : path + ": " + message;
}
