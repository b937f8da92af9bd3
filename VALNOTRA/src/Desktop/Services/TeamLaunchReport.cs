using VALNOTRA.Desktop.Localization;
using VALNOTRA.Desktop.Models;

namespace VALNOTRA.Desktop.Services;

/// <summary>Final outcome of a team launch run - the launched-window count PLUS
/// the in-world outcome, cancellation, and any relay degradation.</summary>
public sealed class TeamLaunchReport
{
    /// <summary>
    /// Null until a caller stores a rendered line through Summary's init; while it is null, every
    /// read renders the line afresh.
    /// </summary>
    private readonly string? _summary;

    public string Team { get; init; } = "";

    /// <summary>Non-null only when the launcher refused to proceed at all (no client started):
    /// a preflight issue or a failed field validation.</summary>
    public string? FatalError { get; init; }

    /// <summary>
    /// The coordinator adds clients already running from an earlier run, so this can exceed the
    /// number this run actually started.
    /// </summary>
    public int Launched { get; init; }                  // launched + placed
    /// <summary>
    /// Also counts already-running clients as in world, although they are not waited on.
    /// </summary>
    public int InWorld { get; init; }                   // reached a populated world
    public int Total { get; init; }
    public bool Cancelled { get; init; }
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();

    /// <summary>The structured issues behind <see cref="Warnings"/>, used to render them in the
    /// operator's language.</summary>
    public IReadOnlyList<TeamLaunchIssue> WarningIssues { get; init; } = Array.Empty<TeamLaunchIssue>();

    /// <summary>The relay degradation signal: the squad was launched WITHOUT linked ability use
    /// if this manager failed to host - surface it verbatim rather than silently.</summary>
    public RelayStatus? Relay { get; init; }

    /// <summary>Client counts broken down by WHY. A cancelled run is usually asked about: which
    /// clients kept launching after the operator pressed cancel, and which the launcher deliberately
    /// left alone. <see cref="Failed" />, <see cref="NotStarted" />, <see cref="LeftRunning" /> and
    /// <see cref="AlreadyRunning" /> are mutually exclusive and together account for every client the
    /// batch could not bring up. Skipped clients are deliberately not folded into
    /// <see cref="LaunchReportKind"/> so partial success and cancellation-before-start remain distinct.</summary>
    public int Failed { get; init; }        // clients we actually attempted but could not bring up

    /// <summary>Never attempted because the operator cancelled before their turn came.</summary>
    public int NotStarted { get; init; }

    /// <summary>Started (or already running) but asked to reach a world and did not - the client may
    /// well come good in the background, so it is left open rather than killed.</summary>
    public int LeftRunning { get; init; }

    /// <summary>Already on screen from an earlier run of this same squad - left alone, not
    /// restarted.</summary>
    public int AlreadyRunning { get; init; }

    /// <summary>
    /// Total &gt; 0 keeps an empty plan from counting as success; a fatal or cancelled run is never
    /// OK, even if every client reached a world.
    /// </summary>
    public bool AllOk => FatalError == null && !Cancelled && Total > 0 && InWorld == Total;

    public LaunchReportKind Kind { get; init; }

    /// <summary>Pre-rendered, credential-scrubbed summary line when one was stored; otherwise the line is
    /// rendered in English on demand. Use this anywhere the report is shown or logged.</summary>
    public string Summary
    {
        // Passing null renders the English fallback text.
        get => _summary ?? SummaryText(null);
        init => _summary = value;
    }

    /// <summary>The summary in the operator's language. The line is stored already rendered (so a
    /// history record replays exactly what was shown), which is why the cache wins when present; a
    /// fresh report with no cached line renders on demand. Used by the run-again flow's banner. The
    /// single-client variant (<see cref="SingleCharacter"/>) keeps its own wording.</summary>
    public string SummaryText(Func<string, string>? text)
    {
        // The cache wins over Kind and SingleCharacter alike, so a stored line is returned even
        // for an aborted or single-character report.
        if (_summary != null) return _summary;   // cached render for replayed history records
        if (SingleCharacter != null) return CharacterSummaryText(text, SingleCharacter);
        switch (Kind)
        {
            case LaunchReportKind.Aborted:
                return LocFormat.Text(text, "Launch_SumAbortedFmt", "Launch aborted: {0}", FatalError ?? "");
            case LaunchReportKind.CancelledBeforeStart:
                return LocFormat.Text(text, "Launch_SumCancelledBeforeFmt",
                    "Squad '{0}': launch cancelled before any client was started", Team);
            default:
                // Example: 3 launched, 2 in world and 1 failed out of 4 reads "Squad 'A': launched
                // 3/4, in world 2/4 (1 failed to launch)".
                return LocFormat.Text(text, "Launch_SumFmt", "Squad '{0}': launched {1}/{2}, in world {3}/{4}",
                           Team, Launched, Total, InWorld, Total)
                       + (Failed > 0 ? " " + LocFormat.Text(text, "Launch_SumFailedFmt", "({0} failed to launch)", Failed) : "")
                       + (Cancelled ? LocFormat.Text(text, "Launch_SumCancelledFmt", "; CANCELLED by operator ({0} not started; {1} started client(s) left running)", NotStarted, LeftRunning) : "");
        }
    }

    /// <summary>Warning lines in the operator's language. Falls back to the stored English text when the
    /// structured issues do not map one-to-one (history records, or any message not flagged as a
    /// structured issue) so nothing is ever dropped or reordered.</summary>
    public IReadOnlyList<string> WarningTexts(Func<string, string> text)
    {
        // Issues and warnings are paired by position, so a count mismatch means the pairing cannot
        // be used. For example, 2 stored lines with 3 issues returns the 2 stored lines. Both
        // lists empty also returns the (empty) stored list.
        if (WarningIssues.Count != Warnings.Count || WarningIssues.Count <= 0) return Warnings;
        return WarningIssues.Select(i => i.Text(text)).ToList();
    }

    /// <summary>Single-character summary in the operator's language - the counterpart of
    /// <see cref="SummaryText(Func{string,string})"/>, which checks the cached render first so a
    /// replayed history record shows what was originally shown.</summary>
    private string CharacterSummaryText(Func<string, string>? text, string who)
    {
        // This switch does not check the cache itself; only SummaryText does, before it calls
        // here.
        switch (Kind)
        {
            case LaunchReportKind.Aborted:
                return LocFormat.Text(text, "Launch_SumAbortedFmt", "Launch aborted: {0}", FatalError ?? "");
            case LaunchReportKind.CancelledBeforeStart:
                return LocFormat.Text(text, "Launch_SumCharCancelledBeforeFmt",
                    "{0}: launch cancelled before the client was started", who);
        }

        // Said out loud rather than left to be read off the target grid: a character that launches but
        // never reaches a populated world is the ONE outcome here with no obvious symptom - unlike a
        // squad member it is not counted in a missing total, it is just absent.
        var result = InWorld >= 1 && Total == 1
            ? LocFormat.Text(text, "Launch_SumCharOkFmt", "{0}: launched, in world", who)
            : Launched >= 1
                ? LocFormat.Text(text, "Launch_SumCharNotInWorldFmt", "{0}: launched, not in world yet", who)
                : LocFormat.Text(text, "Launch_SumCharFailedFmt", "{0}: could not be launched", who);
        // The cancel suffix is appended after whichever outcome was chosen, including "could not
        // be launched".
        return result + (Cancelled ? LocFormat.Text(text, "Launch_SumCancelledFmt",
            "; CANCELLED by operator ({0} not started; {1} started client(s) left running)", NotStarted, LeftRunning) : "");
    }

    /// <summary>Non-null for the single-character launch path (the character's name), so the run-again
    /// flow re-launches exactly that character rather than looking a squad by this name.</summary>
    public string? SingleCharacter { get; init; }
}
