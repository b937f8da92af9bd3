/*
 * View model for a release-notes viewer with a debounced search. Changing Search either reruns the
 * search at once (blank query) or schedules Apply after DebounceDelay, and each new value cancels
 * the pass before it. Apply recomputes the result, decides which build stays current, rebuilds the
 * per-build rows and raises change notifications for every derived property. PendingRebuild
 * exposes the scheduled pass so a caller can await it.
 */
using System.Globalization;
using System.Threading;
using VALNOTRA.Desktop.Localization;

namespace VALNOTRA.Desktop.ReleaseNotes;

public sealed class ReleaseNotesViewModel : Mvvm.ObservableBase
{
    public static readonly TimeSpan DebounceDelay = TimeSpan.FromMilliseconds(200);

    readonly ReleaseNotesBook _book;
    readonly Func<string, string>? _text;
    ReleaseNoteSearchResult _result;
    string _search = "";
    string _current = "";
    CancellationTokenSource? _pending;
    readonly Func<TimeSpan, CancellationToken, Task> _delay;

    public Task PendingRebuild { get; private set; } = Task.CompletedTask;

    public ReleaseNotesViewModel(ReleaseNotesBook book, Func<string, string>? text = null,
                                 Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        _book = book;
        _text = text;
        _delay = delay ?? Task.Delay;
        // With an empty book there is no version, so the current build starts as "".
        _current = book.Sections.FirstOrDefault()?.Version ?? "";
        _result = ReleaseNotesSearch.Run(book.Sections, "");
        ClearSearchCmd = new Mvvm.Cmd(() => Search = "");
        Builds = BuildRows();
    }

    public Mvvm.Cmd ClearSearchCmd { get; }

    public string Search
    {
        get => _search;
        set
        {
            // Set returns false when the value is unchanged, so repeating the same text does not
            // restart the debounce. A null value is stored as "".
            if (!Set(ref _search, value ?? "")) return;
            CancelPending();
            // A whitespace-only query skips the delay and applies at once.
            if (_search.Trim().Length == 0) Apply();
            else
            {
                var cts = _pending = new CancellationTokenSource();
                PendingRebuild = ApplyAfterDelay(cts.Token);
            }
        }
    }

    // Callers about to read the view state synchronously (exiting the search
    // mode, for one) must cancel the pending pass, or it lands afterwards and
    // switches the mode back on with a stale result.
    public void CancelPending()
    {
        // The field is cleared before cancelling, so a second call finds nothing to cancel.
        var pending = _pending; _pending = null;
        if (pending == null) return;
        try { pending.Cancel(); } catch { /* already cancelled */ }
    }

    async Task ApplyAfterDelay(CancellationToken ct)
    {
        try { await _delay(DebounceDelay, ct); }
        catch (OperationCanceledException) { return; }
        // This check covers a delay function that ends normally after cancellation instead of
        // throwing.
        if (ct.IsCancellationRequested) return;
        Apply();
    }

    void Apply()
    {
        _result = ReleaseNotesSearch.Run(_book.Sections, _search);
        // Keep following the build the reader was on while the query changes.
        if (!_result.Sections.Any(s => s.Version == _current && (!HasQuery || s.MatchCount > 0)))
            _current = (HasQuery ? _result.Sections.FirstOrDefault(s => s.MatchCount > 0)?.Version
                                 : _book.Sections.FirstOrDefault()?.Version) ?? _current;
        Builds = BuildRows();
        Raise(nameof(Result)); Raise(nameof(Builds)); Raise(nameof(HasQuery));
        Raise(nameof(NoMatch)); Raise(nameof(SummaryText)); Raise(nameof(NoMatchText));
    }

    public string CurrentBuild
    {
        get => _current;
        // Rows are rebuilt so that the IsCurrent flag follows the newly selected build.
        set { if (!Set(ref _current, value ?? "")) return;
              Builds = BuildRows(); Raise(nameof(Builds)); }
    }

    public ReleaseNoteSearchResult Result => _result;
    public IReadOnlyList<ReleaseNotesBuildRow> Builds { get; private set; }

    public bool HasQuery => _result.Query.Length > 0;
    public bool NoMatch => HasQuery && _result.TotalMatches == 0;

    /// <summary>
    /// The singular text is used only for exactly one match in one build. For example, 3 matches
    /// across 2 builds gives "3 matches in 2 builds".
    /// </summary>
    public string SummaryText => !HasQuery || _result.TotalMatches <= 0 ? ""
        : _result.TotalMatches == 1 && _result.BuildsWithMatches == 1
            ? LocFormat.Text(_text, "ReleaseNotes_SummaryOne", "1 match in 1 build")
            : LocFormat.Text(_text, "ReleaseNotes_Summary", "{0} matches in {1} builds",
                             _result.TotalMatches, _result.BuildsWithMatches);

    public string NoMatchText => NoMatch
        ? LocFormat.Text(_text, "ReleaseNotes_NoMatch", "No release notes match \"{0}\".", _result.Query)
        : "";

    IReadOnlyList<ReleaseNotesBuildRow> BuildRows()
    {
        var installed = LocFormat.Text(_text, "ReleaseNotes_Installed", "Installed");
        return _book.Sections.Select(s =>
        {
            // Every section in the book gets a row whether or not it matches. Without a query the
            // count is blank and HasMatches is true.
            var inst = s.Version == _book.InstalledVersion;
            var hits = _result.CountFor(s.Version);
            return new ReleaseNotesBuildRow(s.Version, inst, inst ? installed : "",
                HasQuery ? hits.ToString(CultureInfo.InvariantCulture) : "",
                !HasQuery || hits > 0, s.Version == _current);
        }).ToList();
    }
}

public sealed record ReleaseNotesBuildRow(string Version, bool IsInstalled, string InstalledLabel,
                                          string CountText, bool HasMatches = true,
                                          bool IsCurrent = false);
