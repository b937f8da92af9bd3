/*
 * Builds a dry-run report that predicts how a zone file would run without running it.
 * IcDryRun.Report walks every step list depth-first, including onWipe and afterWipe. It asks a
 * caller-supplied classifier whether each step can execute, and adds one row per step recording
 * its effective on-fail policy and whether it is consequential, meaning it changes zone or resets
 * lockouts. IcStepFacts makes that call from the step kind, its op arg and a regex over raw
 * command lines. IcDryRunReport derives its counts from the rows. A file with validation errors is
 * still reported, but marked refused.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace VALNOTRA.Bradetro.Ic;

/// <summary>
/// Three states come from the factories: executable with an optional caveat, not implemented with a
/// reason, or manual with a reason. A manual step is also not executable. A default instance is
/// non-executable, non-manual and has no reason.
/// </summary>
public readonly struct IcStepSupport
{
    public bool Executable { get; }
    public string? Reason { get; }
    public string? Caveat { get; }
    public bool Manual { get; }

    private IcStepSupport(bool executable, string? reason, string? caveat, bool manual = false)
    {
        Executable = executable;
        Reason = reason;
        Caveat = caveat;
        Manual = manual;
    }

    public static IcStepSupport Yes(string? caveat = null) =>
        new(true, null, caveat);

    /// <summary>
    /// A null reason is replaced with a generic one, so rows that are not executable always show
    /// some text.
    /// </summary>
    public static IcStepSupport No(string reason) =>
        new(false, reason ?? "not implemented", null);

    public static IcStepSupport ManualStep(string reason) =>
        new(false, reason ?? "manual step", null, manual: true);
}

public static class IcStepFacts
{
    /// <summary>
    /// A missing op reads as "", so zoneOut with no op and recover with no op both count as
    /// consequential. Only an explicit "none" or "revive" exempts them.
    /// </summary>
    public static bool IsConsequential(IcStep s)
    {
        if (s is null) return false;
        var op = (s.Args.Get("op") ?? "").Trim();
        switch (s.Kind)
        {
            case IcStepKind.ZoneDoor:
            case IcStepKind.ZoneReset:
                return true;
            case IcStepKind.ZoneOut:
                return !string.Equals(op, "none", StringComparison.OrdinalIgnoreCase);
            case IcStepKind.Recover:
                return !string.Equals(op, "revive", StringComparison.OrdinalIgnoreCase);
            case IcStepKind.ActorInteract:
                // A portal click counts only when its zoneMove arg is literally "true", in any
                // case, after trimming.
                return string.Equals((s.Args.Get("zoneMove") ?? "").Trim(), "true",
                    StringComparison.OrdinalIgnoreCase);
            case IcStepKind.Raw:
                return IsZoneMovingLine(s.Args.Get("command"));
            default:
                return false;
        }
    }

    /// <summary>
    /// Walk calls this only after IsConsequential returns true. For any other kind it falls back to
    /// the raw or enum kind name.
    /// </summary>
    public static string ConsequentialNote(IcStep s)
    {
        if (s is null) return "";
        var op = (s.Args.Get("op") ?? "").Trim();
        switch (s.Kind)
        {
            case IcStepKind.ZoneReset:
                return "resets EVERY resettable lockout on EVERY group member "
                     + "(each member resets and confirms its own; every zone's timer, "
                     + "not only this zone's; the run waits for each member's "
                     + "confirmation and holds, naming who did not, before the "
                     + "door) - it uses the all-zone reset until the per-zone "
                     + "reset is captured live; skipped if the run option allow_reset is off or you are not the group leader";
            case IcStepKind.ZoneDoor:
                // Shows "?" when the step has no option arg.
                return "zones the group in through the zone door (option: "
                     + (s.Args.Get("option") ?? "?") + ")";
            case IcStepKind.ZoneOut:
                return "leaves the zone (zoneOut " + op + ")";
            case IcStepKind.Recover:
                // Only op callGH gets the guild-hall wording; any other op, including an empty
                // one, reads as leaving.
                return op.Equals("callGH", StringComparison.OrdinalIgnoreCase)
                     ? "calls the group to the guild hall"
                     : "leaves the zone (" + op + ")";
            case IcStepKind.ActorInteract:
                return "clicks a zone door / portal and changes zone";
            case IcStepKind.Raw:
                return "sends a line that moves between zones or resets lockouts: "
                     + s.Args.Get("command");
            default:
                return s.RawKind ?? s.Kind.ToString();
        }
    }

    public static bool IsZoneMovingLine(string? command)
    {
        if (string.IsNullOrWhiteSpace(command)) return false;
        return ZoneMovingLine.IsMatch(command);
    }

    /// <summary>
    /// IgnorePatternWhitespace makes the line breaks and indentation inside the pattern
    /// insignificant. The first alternative needs a dash-prefixed word bounded by whitespace or
    /// line ends, so "-evac now" matches and "x-Zone" does not. The second matches a fixed prefix,
    /// then ':' or '.', then one of the listed names. The third matches reset_zone_timer(s) or
    /// reset_all_zone_timers anywhere.
    /// </summary>
    private static readonly Regex ZoneMovingLine = new(
        @"(^|\s)-(Zone|ZoneDoor\w*|Door\w*|Evac|ResetZone|ZoneResetAll|resetzoneall|
            ChangeZoneTo|CallGH|CallHome|Travel\w*)(\s|$)
          |OgreBotAPI\s*[:.]\s*(Zone|ZoneDoor\w*|Evac|ResetZone|Travel\w*)\b
          |\breset_(all_)?zone_timers?\b",
        RegexOptions.IgnoreCase | RegexOptions.IgnorePatternWhitespace |
        RegexOptions.CultureInvariant);
}

/// <summary>
/// One row per step, plus one for a run reference.
/// </summary>
public sealed class IcDryRunRow
{
    public string? List { get; init; }
    public string? Path { get; init; }
    public string? Kind { get; init; }
    public string? StepId { get; init; }
    /// <summary>
    /// True for any step nested at any depth under a forEach or repeat step.
    /// </summary>
    public bool InsideLoop { get; init; }
    public string? EffectiveOnFail { get; init; }
    public IcStepSupport Support { get; init; }
    public string? ManualText { get; init; }
    public string? ManualKind { get; init; }
    public bool Consequential { get; init; }
    public string? ConsequentialNote { get; init; }
}

public sealed class IcDryRunReport
{
    public string? File { get; init; }
    public string? Zone { get; init; }
    public IReadOnlyList<IcDryRunRow> Rows { get; init; } = Array.Empty<IcDryRunRow>();
    public IReadOnlyList<string> LoadErrors { get; init; } = Array.Empty<string>();

    public int Total => Rows.Count;
    public int Executable => Rows.Count(r => r.Support.Executable);
    public int Full => Rows.Count(r => r.Support.Executable && r.Support.Caveat == null);
    /// <summary>
    /// Manual rows are also non-executable, so subtracting both leaves the rows that are neither.
    /// For example, 10 rows with 7 executable and 1 manual gives 2.
    /// </summary>
    public int NotImplemented => Total - Executable - Manual;
    public int Manual => Rows.Count(r => r.Support.Manual);
    /// <summary>
    /// Not-implemented rows that would stop the run because their effective on-fail is "fail".
    /// </summary>
    public int Blocking => Rows.Count(r =>
        !r.Support.Executable && !r.Support.Manual &&
        string.Equals(r.EffectiveOnFail, "fail", StringComparison.OrdinalIgnoreCase));
    public bool Refused => LoadErrors.Count > 0;
    public int Consequential => Rows.Count(r => r.Consequential);

    /// <summary>
    /// Totals per kind label, matched case-insensitively. On a label's first row, TryGetValue
    /// leaves cur at (0, 0, 0).
    /// </summary>
    public IReadOnlyDictionary<string, (int Total, int Executable, int Full)> ByKind()
    {
        var map = new System.Collections.Generic.SortedDictionary<string, (int, int, int)>(
            System.StringComparer.OrdinalIgnoreCase);
        foreach (var r in Rows)
        {
            map.TryGetValue(r.Kind!, out var cur);
            map[r.Kind!] = (cur.Item1 + 1,
                cur.Item2 + (r.Support.Executable ? 1 : 0),
                cur.Item3 + (r.Support.Executable && r.Support.Caveat == null ? 1 : 0));
        }
        return map.ToDictionary(kv => kv.Key, kv => kv.Value, System.StringComparer.OrdinalIgnoreCase);
    }

    public string Format(bool perStep = true)
    {
        var sb = new System.Text.StringBuilder();
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        // Invariant culture keeps the numbers free of locale separators. A typical header is
        // "a.json: 7/10 executable (5 full), 2 not implemented, 1 manual, 0 blocking".
        sb.Append(inv, $"{File}: {Executable}/{Total} executable ({Full} full), {NotImplemented} not implemented, {Manual} manual, {Blocking} blocking");
        if (Consequential > 0) sb.Append(inv, $", {Consequential} consequential");
        if (Refused) sb.Append(inv, $", REFUSED ({LoadErrors.Count} load error(s))");
        sb.AppendLine();
        foreach (var err in LoadErrors) sb.Append("  load error: ").AppendLine(err);
        // With perStep off, the output stops after the header and the load errors.
        if (!perStep) return sb.ToString();
        foreach (var r in Rows)
        {
            sb.Append("  ").Append(r.Path).Append(' ').Append(r.Kind);
            if (!string.IsNullOrEmpty(r.StepId)) sb.Append(" [").Append(r.StepId).Append(']');
            // Manual is tested first because manual rows also have Executable false and would
            // otherwise print as not implemented.
            if (r.Support.Manual) sb.Append(" : MANUAL - ").Append(r.Support.Reason);
            else if (!r.Support.Executable) sb.Append(" : NOT IMPLEMENTED - ").Append(r.Support.Reason);
            else if (r.Support.Caveat is not null) sb.Append(" : executable (").Append(r.Support.Caveat).Append(')');
            else sb.Append(" : executable");
            if (r.Consequential) sb.Append(" [consequential]");
            sb.AppendLine();
        }
        return sb.ToString();
    }
}

public static class IcDryRun
{
    /// <summary>
    /// The run row, if any, comes first, followed by the step lists in a fixed order. A classifier
    /// exception becomes a not-implemented row instead of aborting the report.
    /// </summary>
    public static IcDryRunReport Report(
        IcZoneFile file,
        Func<IcStep, IcStepSupport> classify,
        bool runJsonChaining = true)
    {
        if (file is null) throw new ArgumentNullException(nameof(file));
        if (classify is null) throw new ArgumentNullException(nameof(classify));

        var rows = new System.Collections.Generic.List<IcDryRunRow>();

        if (file.HasRun)
        {
            if (!string.IsNullOrWhiteSpace(file.RunIss))
            {
                // The .iss script is wrapped in a raw step with a "script" arg so the classifier
                // can judge it like any other step.
                var fake = new IcStep { Kind = IcStepKind.Raw, RawKind = "run", StepId = "run" };
                fake.Args.Set("script", file.RunIss);
                rows.Add(new IcDryRunRow
                {
                    List = "run", Path = "run", Kind = "run:iss", StepId = "run",
                    EffectiveOnFail = "fail", Support = Safe(classify, fake),
                });
            }
            else
            {
                // This branch is taken whenever the run is set but RunIss is blank. Its support
                // depends only on runJsonChaining, not on the classifier.
                rows.Add(new IcDryRunRow
                {
                    List = "run", Path = "run", Kind = "run:json", StepId = "run",
                    EffectiveOnFail = "fail",
                    Support = runJsonChaining
                        ? IcStepSupport.Yes()
                        : IcStepSupport.No("run:json: no instance-file loader"),
                });
            }
        }

        // Unlike AllSteps, all five lists are walked, so onWipe and afterWipe steps appear in the
        // report too.
        Walk(file.Enter, "enter", "enter", insideLoop: false, classify, rows);
        Walk(file.Steps, "steps", "steps", insideLoop: false, classify, rows);
        Walk(file.Exit, "exit", "exit", insideLoop: false, classify, rows);
        Walk(file.OnWipe, "onWipe", "onWipe", insideLoop: false, classify, rows);
        Walk(file.AfterWipe, "afterWipe", "afterWipe", insideLoop: false, classify, rows);

        return new IcDryRunReport
        {
            File = file.FileLabel,
            Zone = file.FullName,
            LoadErrors = file.Validation.Errors.ToArray(),
            Rows = rows,
        };
    }

    private static void Walk(
        System.Collections.Generic.List<IcStep> list, string listName, string prefix,
        bool insideLoop, Func<IcStep, IcStepSupport> classify, System.Collections.Generic.List<IcDryRunRow> rows)
    {
        if (list is null) return;
        for (int i = 0; i < list.Count; i++)
        {
            var s = list[i];
            // Null entries are skipped, but their index is still used, so paths keep each step's
            // real position.
            if (s is null) continue;
            // Nesting builds paths such as "steps[2].steps[0]".
            var path = $"{prefix}[{i}]";
            rows.Add(new IcDryRunRow
            {
                List = listName, Path = path, Kind = KindLabel(s), StepId = s.StepId,
                InsideLoop = insideLoop,
                EffectiveOnFail = s.OnFail ?? (insideLoop
                    || s.Kind is IcStepKind.ForEach or IcStepKind.Repeat
                        ? "proceed" : "fail"),
                Support = s.Kind == IcStepKind.Comment ? IcStepSupport.Yes() : Safe(classify, s),
                Consequential = IcStepFacts.IsConsequential(s),
                ConsequentialNote = IcStepFacts.IsConsequential(s) ? IcStepFacts.ConsequentialNote(s) : null,
                ManualKind = s.Kind == IcStepKind.Unmapped ? s.Args.Get("kind") ?? "?" : null,
                ManualText = s.Kind == IcStepKind.Unmapped ? IcManualText.RawOf(s.Args.Get("source")) : null,
            });
            if (s.Steps.Count > 0)
            {
                // Once a step is inside a loop, every deeper descendant stays inside a loop.
                Walk(s.Steps, listName, path + ".steps",
                    insideLoop: insideLoop || s.Kind is IcStepKind.ForEach or IcStepKind.Repeat,
                    classify, rows);
            }
        }
    }

    /// <summary>
    /// A forEach step with a forEach block is labelled by its source and ignores any op:
    /// "forEach:spots" when spots are listed or no find query is set. Other steps append their
    /// trimmed op, so raw kind "zoneOut" with op " evac " gives "zoneOut:evac".
    /// </summary>
    public static string KindLabel(IcStep s)
    {
        var kind = s.RawKind ?? s.Kind.ToString();
        if (s.Kind == IcStepKind.ForEach && s.ForEach is not null)
            return s.ForEach.Spots.Count > 0 || s.ForEach.Find is null
                ? "forEach:spots"
                : "forEach:find";
        var op = s.Args.Get("op");
        if (!string.IsNullOrWhiteSpace(op)) return kind + ":" + op!.Trim();
        return kind;
    }

    /// <summary>
    /// The row's reason keeps the exception type and message, so a failing classifier shows up per
    /// step.
    /// </summary>
    private static IcStepSupport Safe(Func<IcStep, IcStepSupport> classify, IcStep s)
    {
        try { return classify(s); }
        catch (Exception ex) { return IcStepSupport.No("classify EX " + ex.GetType().Name + ": " + ex.Message); }
    }
}
