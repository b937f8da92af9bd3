/*
 * Finds raw script expressions (text containing "LavishScript[" or "${") in a step's args and its
 * when, until and wait conditions, and reports each one as a finding tagged with how that field
 * uses it. Scan over a zone file walks AllSteps and runs the per-step Scan on each step. The
 * per-step Scan checks args in insertion order and then the three condition fields. Make builds
 * each finding and asks Classify for its use. CommentText separately strips "${Time}" tokens from
 * comment text.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace VALNOTRA.Bradetro.Ic;

public sealed class IcRawExprFinding
{
    public string? Path { get; set; }
    public string? StepKind { get; set; }
    public string? Field { get; set; }
    public string? Value { get; set; }
    public IcRawExprUse Use { get; set; }

    public override string ToString() => $"{Path} {StepKind}.{Field} [{Use}] {Value}";
}

public static class IcRawExpression
{
    /// <summary>
    /// Null gives false; both markers are matched case-sensitively.
    /// </summary>
    public static bool Has(string s) =>
        s is not null && (
            s.Contains("LavishScript[", StringComparison.Ordinal) ||
            s.Contains("${", StringComparison.Ordinal));

    public static IcRawExprUse Classify(IcStep step, string field)
    {
        // These are the pseudo-field names Scan uses for conditions, so they count as evaluated
        // whatever the step kind.
        if (field == "@when" || field == "@until" || field == "@wait")
            return IcRawExprUse.Evaluated;

        switch (step.Kind)
        {
            case IcStepKind.Comment:
            case IcStepKind.Unmapped:
                return IcRawExprUse.Text;
            case IcStepKind.ActorInteract when Is(field, "idQuery"):
                return IcRawExprUse.Evaluated;
            case IcStepKind.GroupQuery when Is(field, "question"):
                return IcRawExprUse.Evaluated;
            // A raw command counts as evaluated only when IcLavishExpand.IsOptIn accepts the step;
            // without that it falls to Breaking.
            case IcStepKind.Raw when Is(field, "command") && IcLavishExpand.IsOptIn(step):
                return IcRawExprUse.Evaluated;
            default:
                return IcRawExprUse.Breaking;
        }
    }

    /// <summary>
    /// Removes each "${Time}" (any case) plus an optional ':' or '-' and the spaces around it. For
    /// example, "Pull ${Time}: boss" becomes "Pull boss", and "a${Time}-b" becomes "a b". Text
    /// without the token, including null or empty, is returned unchanged.
    /// </summary>
    public static string CommentText(string text)
    {
        if (string.IsNullOrEmpty(text) ||
            text.IndexOf("${Time}", StringComparison.OrdinalIgnoreCase) < 0)
            return text;

        var sb = new StringBuilder(text.Length);
        int i = 0;
        while (i < text.Length)
        {
            // Near the end of the text this compares fewer than 7 characters and so reports a
            // mismatch.
            if (string.Compare(text, i, "${Time}", 0, 7, StringComparison.OrdinalIgnoreCase) != 0)
            {
                sb.Append(text[i++]);
                continue;
            }

            i += 7;
            int j = i;
            while (j < text.Length && text[j] == ' ') j++;
            if (j < text.Length && (text[j] == ':' || text[j] == '-')) j++;
            while (j < text.Length && text[j] == ' ') j++;
            i = j;

            // Inserts a single space when the token sat between two words, but not at the end of
            // the text.
            if (sb.Length > 0 && sb[sb.Length - 1] != ' ' && i < text.Length)
                sb.Append(' ');
        }

        // Drops the space left before a token that ended the text, e.g. "Done ${Time}" gives
        // "Done".
        return sb.ToString().TrimEnd();
    }

    private static bool Is(string a, string b) =>
        string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    public static IEnumerable<IcRawExprFinding> Scan(IcStep step)
    {
        if (step is null) yield break;

        foreach (var kv in step.Args.Ordered)
            if (Has(kv.Value))
                yield return Make(step, kv.Key, kv.Value);
        // The null-forgiving operators hold because Has returned true only for non-null text.
        if (Has(step.When)) yield return Make(step, "@when", step.When!);
        if (Has(step.Repeat?.Until)) yield return Make(step, "@until", step.Repeat!.Until!);
        if (Has(step.Wait?.Condition)) yield return Make(step, "@wait", step.Wait!.Condition!);
    }

    public static IEnumerable<IcRawExprFinding> Scan(IcZoneFile file)
    {
        if (file is null) yield break;
        foreach (var step in file.AllSteps())
            foreach (var f in Scan(step))
                yield return f;
    }

    /// <summary>
    /// Path falls back to "", and StepKind prefers the step's raw kind name over the enum name.
    /// </summary>
    private static IcRawExprFinding Make(IcStep step, string field, string value) => new()
    {
        Path = step.SourcePath ?? "",
        StepKind = step.RawKind ?? step.Kind.ToString(),
        Field = field,
        Value = value,
        Use = Classify(step, field),
    };
}
