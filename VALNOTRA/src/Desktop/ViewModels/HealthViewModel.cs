/*
 * Turns the health service's latest snapshot into the bound list of groups and a one-line problem
 * summary. Refresh builds a group for the desktop report and one group per client. It reconciles
 * them into Groups, then stores the worst non-OK row and the problem count, which the Line*
 * properties read. RunNowAsync and FixAsync both end in a new check followed by Refresh, so the
 * page shows the outcome.
 */
using System.Collections.ObjectModel;
using VALNOTRA.Desktop.Health;
using VALNOTRA.Desktop.Localization;
using VALNOTRA.Desktop.Mvvm;
using VALNOTRA.Desktop.Services;

namespace VALNOTRA.Desktop.ViewModels;

/// <summary>
/// Binds the latest health report to the health page: one group for this app, then one group per
/// client, and a summary line for the worst problem.
///
/// Rebuilds whenever <see cref="VALNOTRA.Desktop.Health.HealthService.Changed"/> fires, posting the
/// refresh to the UI thread.
/// </summary>
public sealed class HealthViewModel : ObservableBase
{
    private readonly HealthService _service;
    private readonly HealthFixes _fixes;
    private readonly IUiDispatcher _ui;
    private readonly Func<string, string>? _text;
    private readonly Func<DateTime, string> _localTime;

    public ObservableCollection<HealthGroup> Groups { get; } = new();

    public HealthViewModel(HealthService service, HealthFixes fixes, IUiDispatcher? ui = null,
        Func<string, string>? text = null, Func<DateTime, string>? localTime = null)
    {
        _service = service;
        _fixes = fixes;
        _ui = ui ?? InlineUiDispatcher.Instance;
        _text = text;
        // The default shows the run time as a local 24-hour clock, for example 14:07:03.
        _localTime = localTime ?? (t => t.ToLocalTime().ToString("HH:mm:ss"));
        // The run button is disabled while a check runs; the IsRunning setter re-raises its
        // CanExecute.
        RunNowCmd = new Cmd(RunNowAsync, () => !_isRunning);
        FixCmd = new Cmd(async p => { if (p is HealthRow r) await FixAsync(r.Fix); });
        // Fixes the row Refresh last picked as worst, and does nothing when there are no problems.
        LineFixCmd = new Cmd(async () => { if (_first is not null) await FixAsync(_first.Fix); });
        DetailsCmd = new Cmd(async () => { if (_fixes.OpenDetails is not null) await _fixes.OpenDetails(); });
        // Changed only queues Refresh on the dispatcher, so Groups is changed on the UI side.
        _service.Changed += () => _ui.Post(Refresh);
        // Fills the page from the current snapshot without waiting for a first Changed event.
        Refresh();
    }

    private string T(string key, string english, params object?[] args) => LocFormat.Text(_text, key, english, args);

    public Cmd RunNowCmd { get; }
    public Cmd FixCmd { get; }  // parameter: the HealthRow being fixed
    public Cmd LineFixCmd { get; }  // fixes the worst row
    public Cmd DetailsCmd { get; }

    public bool HasGroups => Groups.Count > 0;
    private string _lastRunText = "";
    public string LastRunText { get => _lastRunText;
        private set => Set(ref _lastRunText, value); }

    private bool _isRunning;
    public bool IsRunning { get => _isRunning;
        // IsIdle and the command state are re-notified only when Set reports a real change.
        private set { if (Set(ref _isRunning, value)) { Raise(nameof(IsIdle)); RunNowCmd.RaiseCanExecuteChanged(); } } }
    public bool IsIdle => !_isRunning;

    // The summary line, shown only while there are problems: the worst one, plus how many more.
    private HealthRow? _first;
    // The worst row outright, fix or not.
    public bool IsLineVisible => _first is not null;
    public bool LineIsWarn => _first is { IsWarn: true };
    public bool LineIsBad => _first is { IsBad: true };
    /// <summary>
    /// Needs both a fix on the row and a registered runner, the same test FixAsync makes before
    /// running anything.
    /// </summary>
    public bool LineHasFix => _first is { HasFix: true } && _fixes.For(_first.Fix) is not null;
    public string LineFixText => _first?.FixText ?? "";
    private int _problemCount;
    public string LineText
    {
        get
        {
            if (_first is null) return "";
            var line = T("Health_LineProblemFmt", "{0}: {1}", _first.Subject, _first.Sentence);
            // For example, three problems give "Client A: sentence and 2 more".
            return _problemCount > 1
                ? T("Health_LineMoreFmt", "{0} and {1} more", line, _problemCount - 1)
                : line;
        }
    }

    /// <summary>Every problem across the snapshot, worst first, in the order the groups list them.</summary>
    public static IReadOnlyList<HealthRow> Problems(IEnumerable<HealthGroup> groups) =>
        [.. groups.SelectMany(g => g.Rows).Where(r => !r.IsOk).OrderByDescending(r => r.Level)];

    public void Refresh()
    {
        var snap = _service.Latest;
        var groups = new List<HealthGroup>();
        if (snap.Desktop is not null)
            groups.Add(new HealthGroup(T("Health_GroupApp", "This app"),
                HealthRows.Map(snap.Desktop, _text)));
        // Sorting by name and then by pid keeps the group order steady between refreshes, even
        // when clients share a name.
        foreach (var c in snap.Clients.OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase).ThenBy(c => c.Pid))
        {
            var name = string.IsNullOrWhiteSpace(c.Name)
                ? T("Health_ClientUnnamedFmt", "Client {0}", c.Pid)
                : c.Name!;
            groups.Add(new HealthGroup(name, HealthRows.Map(c.Report, _text, name)));
        }
        CollectionSync.Reconcile(Groups, groups, (a, b) => a.SameAs(b));
        // Problems are read from Groups after reconciling, so _first is a row of the displayed
        // collection.
        var problems = Problems(Groups);
        // OrderByDescending is stable, so problems of equal level keep group order, with the app
        // group first.
        _first = problems.Count > 0 ? problems[0] : null;
        _problemCount = problems.Count;
        LastRunText = snap.RunUtc is { } t ? T("Health_LastRunFmt", "Last run {0}", _localTime(t)) : T("Health_NeverRun", "Not run yet");
        IsRunning = _service.IsRunning;
        // The derived properties have no setters and are raised by name here, so a new one must be
        // added to this list.
        foreach (var p in new[] { nameof(HasGroups), nameof(IsLineVisible), nameof(LineIsWarn), nameof(LineIsBad), nameof(LineHasFix), nameof(LineFixText), nameof(LineText) }) Raise(p);
    }

    public async Task RunNowAsync()
    {
        // Set before the await so the button disables at once; Refresh later copies the service's
        // own flag back.
        IsRunning = true;
        await _service.RunAsync("on-demand");
        Refresh();
    }

    public async Task FixAsync(HealthFixKind kind)
    {
        // An unregistered kind returns without starting a new check.
        if (_fixes.For(kind) is not { } run) return;
        try { await run(); }
        catch (Exception ex) { CmdErrors.Report("health-fix", ex); }
        await RunNowAsync();
    }
}
