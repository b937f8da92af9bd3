/*
 * Immutable display models for health results, made of rows grouped under titles. SameAs compares
 * two rows, or two whole groups, field by field.
 */
using VALNOTRA.Desktop.Services;

namespace VALNOTRA.Desktop.Health;

public sealed class HealthRow
{
    public HealthRow(string id, string name, HealthLevel level, string statusText, string sentence,
        HealthFixKind fix, string fixText, string owner = "", string subject = "", string hint = "")
    {
        Id = id;
        Name = name;
        Level = level;
        StatusText = statusText;
        Sentence = sentence;
        Hint = hint;
        Fix = fix;
        FixText = fixText;
        Owner = owner;
        // An empty subject falls back to the row's name.
        Subject = subject.Length > 0 ? subject : name;
    }

    public string Id { get; }
    public string Name { get; }
    public HealthLevel Level { get; }
    public string StatusText { get; }
    public string Sentence { get; }
    public string Hint { get; }
    public bool HasHint => Hint.Length > 0;
    public HealthFixKind Fix { get; }
    public string FixText { get; }
    public string Owner { get; }
    public string Subject { get; }
    public bool HasFix => Fix != HealthFixKind.None;
    public bool IsOk => Level == HealthLevel.Ok;
    public bool IsWarn => Level == HealthLevel.Warn;
    public bool IsBad => Level == HealthLevel.Bad;

    /// <summary>
    /// Every stored property is compared; the Has and Is flags derive from these, so they need no
    /// separate check.
    /// </summary>
    public bool SameAs(HealthRow o) => Id == o.Id && Name == o.Name && Level == o.Level && StatusText == o.StatusText
        && Sentence == o.Sentence && Hint == o.Hint && Fix == o.Fix && FixText == o.FixText && Owner == o.Owner && Subject == o.Subject;
}

public sealed class HealthGroup
{
    public HealthGroup(string title, IReadOnlyList<HealthRow> rows) { Title = title; Rows = rows; }
    public string Title { get; }
    public IReadOnlyList<HealthRow> Rows { get; }
    /// <summary>
    /// The counts are compared first because Zip stops at the shorter list and would otherwise let
    /// a longer group look equal.
    /// </summary>
    public bool SameAs(HealthGroup o) => Title == o.Title && Rows.Count == o.Rows.Count
        && Rows.Zip(o.Rows).All(p => p.First.SameAs(p.Second));
}
