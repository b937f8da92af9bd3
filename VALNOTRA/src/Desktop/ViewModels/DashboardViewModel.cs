using System.Collections.ObjectModel;
using VALNOTRA.Desktop.Mvvm;
using VALNOTRA.Desktop.Services;

namespace VALNOTRA.Desktop.ViewModels;

/// <summary>
/// Squad liveness dashboard. A card deck over the roster: each account is a card
/// whose rolled-up <see cref="HealthLevel"/> (healthy / degraded / frozen / down /
/// starting) drives its look. Plus a squad-health probe badge, performance
/// roll-ups, the health event log, and a focus action per card.
/// </summary>
public sealed class DashboardViewModel : ObservableBase, IDisposable
{
    /// <summary>
    /// Upper bound on Events; older entries past this are not shown.
    /// </summary>
    public const int MaxEvents = 50;

    /// <summary>i18n keys for the aggregate strings; the English text is passed as the
    /// fallback through <see cref="T"/>.</summary>
    public const string SummaryOneFmtKey = "Dashboard_SummaryOneFmt", SummaryFmtKey = "Dashboard_SummaryFmt",
        AvgFpsFmtKey = "Dashboard_PerfAvgFpsFmt", WorstP95FmtKey = "Dashboard_PerfWorstP95Fmt",
        AvgHpFmtKey = "Dashboard_PerfAvgHpFmt", NoTelemetryKey = "Dashboard_NoRenderTelemetryYet",
        RelayOfOneFmtKey = "Dashboard_RelayOfOneSessionFmt",
        RelayOfManyFmtKey = "Dashboard_RelayOfSessionsFmt",
        TelemetryOffKey = "Dashboard_TelemetryOffNote";

    private readonly Func<string, string>? _text;

    private string T(string key, string english, params object[] args) =>
        Localization.LocFormat.Text(_text, key, english, args);
    private readonly SessionRoster _roster;
    private readonly SessionHealthMonitor _health;
    private readonly SquadRelayManager _relay;
    private readonly SessionActions? _actions;
    private readonly IProcessMetrics _metrics;
    private readonly IUiDispatcher _ui;
    private readonly Func<DateTime> _clock;
    private readonly Action? _ensurePolling;
    private Timer? _timer;
    private volatile bool _running;
    /// <summary>
    /// The newest event is tracked with the count, so a log that drops its oldest entry while
    /// adding a new one still reloads.
    /// </summary>
    private (int Count, SessionHealthEvent? Last) _eventsSeen;

    public DashboardViewModel(
        SessionRoster roster, SessionHealthMonitor health, SquadRelayManager relay,
        SessionActions? actions = null, IProcessMetrics? metrics = null, IUiDispatcher? ui = null,
        Func<DateTime>? clock = null, Action? ensurePolling = null,
        HealthThresholds? thresholds = null,
        Func<string, string>? text = null)
    {
        _text = text;
        _roster = roster;
        _health = health;
        _relay = relay;
        _actions = actions;
        _metrics = metrics ?? SystemProcessMetrics.Instance;
        _ui = ui ?? InlineUiDispatcher.Instance;
        _clock = clock ?? (() => DateTime.UtcNow);
        _ensurePolling = ensurePolling;
        Thresholds = thresholds ?? new HealthThresholds();
        RefreshCmd = new Cmd(() => _roster.RefreshAsync(), null);
        AcknowledgeCmd = new Cmd(() => _health.AcknowledgeLost(), null);
        // Each subscription here is removed in Dispose; keep the two lists paired.
        _roster.Refreshed += OnRefreshed;
        _health.Changed += OnHealthChanged;
        _relay.Changed += OnRelayChanged;
        // Cards must exist before LoadEvents sets the badge.
        Sync();
        LoadEvents();
    }

    /// <summary>The per-account health cards.</summary>
    public ObservableCollection<DashboardCard> Cards { get; } = [];
    /// <summary>The squad-health event log, newest first, capped at
    /// <see cref="MaxEvents"/>.</summary>
    public ObservableCollection<string> Events { get; } = [];
    public HealthThresholds Thresholds { get; }
    public Cmd RefreshCmd { get; }
    public Cmd AcknowledgeCmd { get; }

    private int _healthy, _degraded, _frozen, _down, _starting;
    public int HealthyCount { get => _healthy; private set => Set(ref _healthy, value); }
    public int DegradedCount { get => _degraded; private set => Set(ref _degraded, value); }
    public int FrozenCount { get => _frozen; private set => Set(ref _frozen, value); }
    public int DownCount { get => _down; private set => Set(ref _down, value); }
    public int StartingCount { get => _starting; private set => Set(ref _starting, value); }

    private string _summary = "";
    private string _squadPerf = "";
    private string _relayText = "";
    private string _healthBadge = "";
    private string _telemetryNote = "";
    private string _status = "";
    public string Summary { get => _summary; private set => Set(ref _summary, value); }

    /// <summary>Squad-level performance roll-up over available, warmed-up and
    /// non-stale telemetry, plus the average HP of populated sessions.</summary>
    public string SquadPerf { get => _squadPerf; private set => Set(ref _squadPerf, value); }

    /// <summary>The squad relay badge, with how many sessions it covers while healthy.</summary>
    public string RelayText { get => _relayText; private set => Set(ref _relayText, value); }

    /// <summary>The squad-health probe summary.</summary>
    public string HealthBadge { get => _healthBadge; private set => Set(ref _healthBadge, value); }

    public string TelemetryNote
    {
        get => _telemetryNote;
        private set
        {
            if (Set(ref _telemetryNote, value))
            {
                // HasTelemetryNote is derived from the note, so it is raised only when the note
                // actually changed.
                Raise(nameof(HasTelemetryNote));
            }
        }
    }

    public bool HasTelemetryNote => _telemetryNote.Length > 0;
    public string Status { get => _status; private set => Set(ref _status, value); }

    /// <summary>True when at least one account is frozen or down.</summary>
    public bool AnyCritical => FrozenCount + DownCount > 0;

    /// <summary>
    /// Each call syncs, but only the first call while running creates a timer.
    /// </summary>
    public void Start(int intervalMs = 2000)
    {
        // Make sure the roster is polling before the first sync.
        try { _ensurePolling?.Invoke(); } catch (Exception ex) { CmdErrors.LogOnce("dashboard-polling", ex); }
        Sync();
        if (_running)
        {
            return;
        }
        _running = true;
        // One timer for the process sample, re-armed after each tick.
        _timer = new Timer(_ =>
        {
            try { SampleProcessesNow(); }
            catch (Exception ex) { CmdErrors.LogOnce("dashboard-poll", ex); }
            finally { if (_running) { try { _timer?.Change(intervalMs, Timeout.Infinite); } catch { } } }
        }, null, Timeout.Infinite, Timeout.Infinite);
        _timer.Change(0, Timeout.Infinite); // first tick immediate, then re-armed
    }

    public void Stop()
    {
        // _running is cleared before disposing so an in-flight tick does not re-arm.
        _running = false;
        var t = _timer;
        _timer = null;
        t?.Dispose();
    }

    public void Dispose()
    {
        Stop();
        _roster.Refreshed -= OnRefreshed;
        _health.Changed -= OnHealthChanged;
        _relay.Changed -= OnRelayChanged;
    }

    /// <summary>One sample pass: samples each roster pid and applies the result to
    /// its card on the UI thread.</summary>
    public void SampleProcessesNow()
    {
        // Snapshot the roster; sampling runs on the timer thread and only the card updates are
        // posted to the UI.
        var pids = _roster.Entries.ToList().Select(e => e.Pid).ToList();
        var samples = pids.Select(p => (pid: p, sample: _metrics.Sample(p))).ToList();
        _ui.Post(() =>
        {
            foreach (var (pid, sample) in samples)
            {
                // A card removed before the post runs drops its sample; with duplicate pids only
                // the first card gets it.
                Cards.FirstOrDefault(c => c.Pid == pid)?.ApplyProcessSample(sample);
            }
        });
    }

    private void OnRefreshed() => Sync();

    // The monitor and relay may raise off-thread; marshal to the UI thread.
    private void OnRelayChanged() => _ui.Post(UpdateAggregates);

    private void OnHealthChanged() => _ui.Post(LoadEvents);

    /// <summary>Reconcile the deck with the roster: add new sessions, remove
    /// gone ones, refresh derived levels, recompute the squad aggregates and
    /// reorder trouble-first.</summary>
    public void Sync()
    {
        var entries = _roster.Entries.ToList();
        var live = entries.ToHashSet();
        // Materialised first because removing while enumerating Cards would throw.
        foreach (var gone in Cards.Where(c => !live.Contains(c.Entry)).ToList())
        {
            Cards.Remove(gone);
        }
        foreach (var e in entries)
        {
            if (!Cards.Any(c => ReferenceEquals(c.Entry, e)))
            {
                Cards.Add(new DashboardCard(e, FocusAsync, _text));
            }
        }
        var now = _clock();
        // All cards are judged against one timestamp so their levels agree.
        foreach (var card in Cards)
        {
            card.Update(Thresholds, now);
        }
        // Trouble first, stable within a level by account label.
        var ordered = Cards.OrderBy(c => c.Level).ThenBy(c => c.Entry.Label, StringComparer.OrdinalIgnoreCase).ToList();
        // Moved in place rather than rebuilt, so card objects survive. E.g. [B, A, C] ordered as
        // [A, B, C]: i=0 finds A at 1, Move(1, 0).
        for (var i = 0; i < ordered.Count; i++)
        {
            var cur = Cards.IndexOf(ordered[i]);
            if (cur != i)
            {
                Cards.Move(cur, i);
            }
        }
        // An empty note hides it through HasTelemetryNote.
        TelemetryNote = _roster.CollectsPerf
            ? ""
            : T(TelemetryOffKey, "Render telemetry (PERF) collection is off for this roster - fps / frame rows show n/a.");
        // Runs after the card updates so counts reflect the new levels.
        UpdateAggregates();
    }

    /// <summary>Recompute the level counts, the summary, the squad roll-ups and the
    /// relay and health badges.</summary>
    private void UpdateAggregates()
    {
        HealthyCount = Cards.Count(c => c.Level == HealthLevel.Healthy);
        DegradedCount = Cards.Count(c => c.Level == HealthLevel.Degraded);
        FrozenCount = Cards.Count(c => c.Level == HealthLevel.Frozen);
        DownCount = Cards.Count(c => c.Level == HealthLevel.Down);
        StartingCount = Cards.Count(c => c.Level == HealthLevel.Starting);
        // AnyCritical is computed, so it needs an explicit notification after the counts change.
        Raise(nameof(AnyCritical));
        Summary = Cards.Count == 1
            ? T(SummaryOneFmtKey, "{0} box - {1} healthy - {2} degraded - {3} frozen - {4} down - {5} starting", Cards.Count, HealthyCount, DegradedCount, FrozenCount, DownCount, StartingCount)
            : T(SummaryFmtKey, "{0} boxes - {1} healthy - {2} degraded - {3} frozen - {4} down - {5} starting", Cards.Count, HealthyCount, DegradedCount, FrozenCount, DownCount, StartingCount);

        var live = Cards.Where(c => DashboardCard.LiveTelemetry(c.Entry.Status)).Select(c => (card: c, perf: c.Entry.Status.Perf)).ToList();
        // A null perf fails the pattern. A row is dropped only when StaleMs exceeds FrozenStaleMs;
        // a null StaleMs makes the comparison false and keeps it.
        var telemetry = live.Where(x => x.perf is { Available: true, WarmingUp: false }
            && !(x.perf.StaleMs > Thresholds.FrozenStaleMs)).ToList();
        var parts = new List<string>();
        // Averaged only over sessions that report fps: 60 and 30 give "avg 45 fps".
        var fpsVals = telemetry.Where(x => x.perf.Fps is not null).Select(x => x.perf.Fps!.Value).ToList();
        if (fpsVals.Count > 0)
        {
            parts.Add(T(AvgFpsFmtKey, "avg {0:0} fps", fpsVals.Average()));
        }
        // Highest p95 wins; on a tie the earlier card in deck order. With no match the default
        // tuple has a null card.
        var worstP95 = telemetry.Where(x => x.perf.FrameP95Ms is not null).OrderByDescending(x => x.perf.FrameP95Ms).FirstOrDefault();
        if (worstP95.card is not null)
        {
            parts.Add(T(WorstP95FmtKey, "worst p95 {0:0.#} ms ({1})", worstP95.perf.FrameP95Ms, worstP95.card.Entry.SessionName));
        }
        // HP is taken over all cards, not just those with telemetry, skipping unpopulated sessions
        // and unknown vitals: 100 and 50 give "avg HP 75%".
        var hps = Cards.Where(c => c.Entry.Status.Populated).Where(c => !c.Entry.Status.VitalsUnknown).ToList();
        if (hps.Count > 0)
        {
            parts.Add(T(AvgHpFmtKey, "avg HP {0:0}%", hps.Average(c => c.Entry.Status.HealthPercent)));
        }
        SquadPerf = parts.Count == 0 ? T(NoTelemetryKey, "No render telemetry yet.") : string.Join(" - ", parts);

        var r = _relay.Status;
        // The session count is appended only while the relay is healthy.
        RelayText = r.BadgeText(_text) + (r.Healthy
            ? " " + (Cards.Count == 1 ? T(RelayOfOneFmtKey, "(of {0} session)", Cards.Count) : T(RelayOfManyFmtKey, "(of {0} sessions)", Cards.Count))
            : "");
        HealthBadge = _health.BadgeText(_text);
    }

    /// <summary>Load the squad-health event log (newest first, capped at
    /// <see cref="MaxEvents"/>). Skipped when neither the event count nor the last
    /// event changed since the previous load.</summary>
    private void LoadEvents()
    {
        // Refreshed even when the log is unchanged and the method returns early.
        HealthBadge = _health.BadgeText(_text);
        var events = _health.Events;
        var current = (Count: events.Count, Last: events.Count > 0 ? events[events.Count - 1] : null);
        if (current.Count == _eventsSeen.Count && current.Last == _eventsSeen.Last)
        {
            return; // no event moved since the last load
        }
        _eventsSeen = current;
        Events.Clear();
        // The monitor's list is oldest first; reversed for newest first, then capped.
        foreach (var ev in _health.Events.Reverse().Take(MaxEvents))
        {
            // Stored in UTC, shown in local time.
            Events.Add($"{ev.AtUtc.ToLocalTime():HH:mm:ss}  {ev.Describe(_text)}");
        }
        HealthBadge = _health.BadgeText(_text);
    }

    /// <summary>Focus the account's session through the session actions and show the
    /// result as the status.</summary>
    private Task FocusAsync(RosterEntry e)
    {
        // Without session actions, focusing does nothing and Status is left as it was.
        if (_actions is null)
        {
            return Task.CompletedTask;
        }
        // Focus is synchronous; the completed task only fits the card's callback.
        Status = _actions.Focus(e).Message;
        return Task.CompletedTask;
    }
}
