using System;
using System.Collections.Generic;
using System.Linq;
using VALNOTRA.Desktop.Localization;
using VALNOTRA.Desktop.Models;

namespace VALNOTRA.Desktop.Services;

/// <summary>One observation produced by <see cref="SessionHealthMonitor"/>: something that happened to a
/// supervised session.</summary>
public sealed record SessionHealthEvent(
    DateTime AtUtc,
    SessionHealthKind Kind,
    int Pid,
    string SessionName,
    string Label,
    string Server)
{
    /// <summary><c>true</c> for the events a QA tester has to act on - they surface as the badge in the title bar
    /// and as a toast. <c>Closed</c> / <c>Recovered</c> are background news.</summary>
    public bool IsAlert => Kind == SessionHealthKind.Lost || Kind == SessionHealthKind.BecameStale;

    /// <summary>One-line description, for the badge tooltip and the detail window.</summary>
    public string Describe() => Describe(null);

    /// <summary>One-line description in the given language - localization is injected so this stays a plain
    /// record with no UI dependency.</summary>
    public string Describe(Func<string, string>? text) => Kind switch
    {
        SessionHealthKind.Lost => LocFormat
            .Text(text, "Health_EventLostFmt", "{0} (pid {1}) is gone - the client exited or crashed.", Label, Pid),
        SessionHealthKind.BecameStale => LocFormat
            .Text(text, "Health_EventStaleFmt", "{0} (pid {1}) stopped responding.", Label, Pid),
        SessionHealthKind.Recovered => LocFormat
            .Text(text, "Health_EventRecoveredFmt", "{0} (pid {1}) is responding again.", Label, Pid),
        SessionHealthKind.Closed => LocFormat
            .Text(text, "Health_EventClosedFmt", "{0} (pid {1}) was closed.", Label, Pid),
        SessionHealthKind.ClosedExternally => LocFormat
            .Text(text, "Health_EventClosedExternallyFmt", "{0} (pid {1}) was closed by the QA tools.", Label, Pid),
        _ => $"{Label} (pid {Pid}): {Kind}",
    };

    /// <summary>Localized kind label - used by the detail-window event grid instead of <see cref="Kind"/>'s
    /// raw enum name.</summary>
    public static string KindText(Func<string, string>? text, SessionHealthKind kind) => kind switch
    {
        SessionHealthKind.Lost => LocFormat.Text(text, "Health_KindLost", "Lost"),
        SessionHealthKind.BecameStale => LocFormat.Text(text, "Health_KindBecameStale", "BecameStale"),
        SessionHealthKind.Recovered => LocFormat.Text(text, "Health_KindRecovered", "Recovered"),
        SessionHealthKind.Closed => LocFormat.Text(text, "Health_KindClosed", "Closed"),
        SessionHealthKind.ClosedExternally => LocFormat.Text(text, "Health_KindClosedExternally", "ClosedExternally"),
        _ => kind.ToString(),
    };
}

/// <summary>
/// One toast's worth of alert events. The first alert in a quiet window is shown at once; alerts that arrive
/// before <see cref="SessionHealthMonitor.AlertInterval"/> has passed are collected and shown together in a
/// single <see cref="SessionHealthAlert"/>. Events that are not alerts (<see cref="SessionHealthKind.Closed"/>,
/// <see cref="SessionHealthKind.Recovered"/>) never make it into a toast.
/// </summary>
public sealed record SessionHealthAlert(DateTime AtUtc, IReadOnlyList<SessionHealthEvent> Events)
{
    public int LostCount => Events.Count(e => e.Kind == SessionHealthKind.Lost);
    public int StaleCount => Events.Count(e => e.Kind == SessionHealthKind.BecameStale);

    /// <summary>Toast title - summarizes how many sessions were lost and how many stopped responding.</summary>
    public string Title => TitleText(null);

    /// <summary>Toast body - every event on its own line, in the order they happened.</summary>
    public string Message => MessageText(null);

    /// <summary>Localized toast title.</summary>
    public string TitleText(Func<string, string>? text)
    {
        if (LostCount > 0 && StaleCount > 0)
            return LocFormat.Text(text, "Health_TitleLostAndStale", "Sessions lost / not responding");
        if (LostCount > 0)
            return LostCount == 1
                ? LocFormat.Text(text, "Health_TitleLostOne", "Session lost")
                : LocFormat.Text(text, "Health_TitleLostManyFmt", "{0} sessions lost", LostCount);
        // Batches from the monitor hold only Lost/BecameStale events and at least one of them. If
        // none was lost, StaleCount is therefore at least 1 here.
        return StaleCount == 1
            ? LocFormat.Text(text, "Health_TitleStaleOne", "Session not responding")
            : LocFormat.Text(text, "Health_TitleStaleManyFmt", "{0} sessions not responding", StaleCount);
    }
    /// <summary>Localized toast body.</summary>
    public string MessageText(Func<string, string>? text) =>
        string.Join(Environment.NewLine, Events.Select(e => e.Describe(text)));
}

/// <summary>
/// Watches a <see cref="SessionRoster"/>'s entries against an injectable clock and reports what should not be
/// there: a session that disappeared without being asked to close, one that has been unresponsive longer than
/// the grace period, or either one recovering. A clean, intentional close must not read as a loss to the tester.
/// </summary>
public sealed class SessionHealthMonitor : IDisposable
{
    /// <summary>How long a session must stay unresponsive before it is reported as stale. Overridable per
    /// instance for tests.</summary>
    public TimeSpan StaleGrace { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>How many consecutive stale observations of the same pid the monitor requires before it reports
    /// <see cref="SessionHealthKind.BecameStale"/> - a single stale blip must not page the tester. Together with
    /// <see cref="StaleGrace"/> of uninterrupted unresponsiveness this filters out transient stale readings.
    /// Overridable per instance for tests.</summary>
    public int StaleMinObservations { get; set; } = 3;

    /// <summary>
    /// Guards every collection and flag below. Events and the recovery hook are raised only after
    /// it is released.
    /// </summary>
    private readonly object _gate = new();
    private readonly SessionRoster? _roster;
    private readonly Func<DateTime> _clock;
    private readonly Func<int, bool>? _externallyStopped;
    private readonly Dictionary<int, Seen> _seen = new();
    private readonly HashSet<int> _expectedExit = new();
    private readonly List<SessionHealthEvent> _events = new();
    private readonly List<SessionHealthEvent> _pending = new();
    /// <summary>
    /// Time of the last toasted alert per (pid, kind). Entries past AlertInterval are pruned on
    /// every poll.
    /// </summary>
    private readonly Dictionary<(int Pid, SessionHealthKind Kind), DateTime> _lastAlerted = new();
    /// <summary>
    /// Only Lost events. It is emptied only by AcknowledgeLost and capped at MaxEvents.
    /// </summary>
    private readonly List<SessionHealthEvent> _lost = new();
    private DateTime? _lastAlertAt;
    private bool _primed;

    /// <param name="roster">Optional: subscribed to <see cref="SessionRoster.Refreshed"/> so the monitor polls
    /// the supervisors automatically. Tests pass <c>null</c> and call <see cref="Observe"/> directly.</param>
    /// <param name="clock">Injectable seam so the grace period works in tests without a real clock.</param>
    /// <param name="alertInterval">Minimum gap between toasts; also the batching window. Defaults to ten seconds.</param>
    /// <param name="maxEvents">Cap on the retained event log (oldest are dropped). Defaults to 200.</param>
    /// <param name="externallyStopped">Optional probe that tells whether a vanished pid was stopped by outside
    /// tooling; such a session is logged as <see cref="SessionHealthKind.ClosedExternally"/> instead of
    /// <see cref="SessionHealthKind.Lost"/>. <see langword="null"/> (the default) treats every unplanned
    /// disappearance as <see cref="SessionHealthKind.Lost"/>.</param>
    public SessionHealthMonitor(SessionRoster? roster = null, Func<DateTime>? clock = null,
        TimeSpan? alertInterval = null, int maxEvents = 200, Func<int, bool>? externallyStopped = null)
    {
        _roster = roster;
        // Only differences between readings are used, so any clock works as long as it moves
        // forward consistently.
        _clock = clock ?? (() => DateTime.UtcNow);
        _externallyStopped = externallyStopped;
        AlertInterval = alertInterval ?? TimeSpan.FromSeconds(10);
        // Zero or negative values are clamped to 1.
        MaxEvents = Math.Max(1, maxEvents);
        if (_roster is not null)
        {
            // The initial snapshot is taken before subscribing. It becomes the baseline, so
            // sessions already gone or already stale at startup raise nothing.
            Observe(_roster.Entries.ToList());
            _roster.Refreshed += OnRefreshed;
        }
    }

    /// <summary>Quiet window between toasts; a second event inside it joins the pending batch.</summary>
    public TimeSpan AlertInterval { get; }
    /// <summary>Upper bound on <see cref="Events"/>; older entries are discarded first.</summary>
    public int MaxEvents { get; }

    /// <summary>Whether a <see cref="SessionHealthKind.Lost"/> event automatically kicks off the recovery flow
    /// (see <see cref="RecoveryHook"/>). Off by default.</summary>
    public bool AutoRecoveryEnabled { get; set; }

    /// <summary>Called once for each <see cref="SessionHealthKind.Lost"/> event while
    /// <see cref="AutoRecoveryEnabled"/> is on. Runs on the thread that called <see cref="Observe"/>, outside
    /// the monitor's lock; exceptions it throws are swallowed.</summary>
    public Action<SessionHealthEvent>? RecoveryHook { get; set; }

    /// <summary>Raised from <see cref="Observe"/> with at most one toast's worth of alert events - callers
    /// marshal to the tray/UI thread.</summary>
    public event Action<SessionHealthAlert>? Alert;
    /// <summary>Raised after the monitor's own state is current - badge, menu.</summary>
    public event Action? Changed;

    /// <summary>Full log, oldest first.</summary>
    public IReadOnlyList<SessionHealthEvent> Events { get { lock (_gate) return _events.ToList(); } }
    /// <summary>Unresolved losses, oldest first - what the detail window is fed and what the badge is
    /// computed from (the badge getter takes its own snapshot under the same lock rather than calling this,
    /// to stay a single lock acquisition).</summary>
    public IReadOnlyList<SessionHealthEvent> Lost { get { lock (_gate) return _lost.ToList(); } }
    /// <summary>Number of unresolved losses - <see cref="Lost"/>'s <see cref="List{T}.Count"/>, without the
    /// snapshot.</summary>
    public int LostCount { get { lock (_gate) return _lost.Count; } }
    /// <summary>Sessions currently unresponsive.</summary>
    public int StaleCount { get { lock (_gate) return _seen.Values.Count(s => s.Stale); } }

    /// <summary>Title-bar badge text.</summary>
    public string Badge => BadgeText(null);

    /// <summary>Title-bar badge text in the given language.</summary>
    public string BadgeText(Func<string, string>? text)
    {
        int lost; int stale;
        // Both counts are taken under one lock so the badge never mixes two different polls.
        lock (_gate)
        {
            lost = _lost.Count;
            stale = _seen.Values.Count(s => s.Stale);
        }
        if (lost == 0 && stale == 0) return LocFormat.Text(text, "Health_BadgeHealthy", "Sessions healthy");
        var parts = new List<string>();
        if (lost > 0) parts.Add(LocFormat.Text(text, "Health_BadgeLostFmt", "{0} lost", lost));
        if (stale > 0) parts.Add(LocFormat.Text(text, "Health_BadgeStaleFmt", "{0} not responding", stale));
        return string.Join(LocFormat.Text(text, "Health_BadgeSeparator", ", "), parts);
    }

    /// <summary>Mark this pid's next disappearance as the result of an intentional close, so it is logged as
    /// <see cref="SessionHealthKind.Closed"/> rather than <see cref="SessionHealthKind.Lost"/>.</summary>
    public void ExpectExit(int pid) { lock (_gate) _expectedExit.Add(pid); }

    /// <summary>Forget a pending <see cref="ExpectExit"/> when its close failed - the session is very much
    /// still there, so its disappearance (if it still comes) must not be mislabelled as clean.</summary>
    public void CancelExpectedExit(int pid) { lock (_gate) _expectedExit.Remove(pid); }

    private bool ExternallyStopped(int pid)
    {
        // Copied to a local so a single delegate is both null-checked and invoked.
        var probe = _externallyStopped;
        if (probe is null) return false;
        // A probe that throws counts as "not stopped externally", so the session is logged as
        // Lost.
        try { return probe(pid); }
        catch { return false; }
    }

    /// <summary>Dismiss the unresolved losses (the tester has seen them).</summary>
    public void AcknowledgeLost()
    {
        // Changed is raised after the lock is released.
        lock (_gate) _lost.Clear();
        Changed?.Invoke();
    }

    private void OnRefreshed()
    {
        // A single read of the field is both checked and used.
        var r = _roster;
        if (r is null) return;
        Observe(r.Entries.ToList());
    }

    /// <summary>Classify one poll's entries and publish the resulting events. Public for tests; the roster's
    /// <see cref="SessionRoster.Refreshed"/> event is the production caller.</summary>
    public void Observe(IReadOnlyList<RosterEntry> entries)
    {
        // Read once, so every event from one poll shares the same timestamp and the same
        // elapsed-time comparisons.
        var now = _clock();
        SessionHealthAlert? batch = null;
        // Recovery hooks queued for fresh losses, invoked after the lock is released.
        var recovery = new List<SessionHealthEvent>();
        lock (_gate)
        {
            // Publish once, after the whole diff is classified.
            var fresh = new List<SessionHealthEvent>();
            var live = new HashSet<int>();
            foreach (var e in entries)
            {
                live.Add(e.Pid);
                var isStale = e.IsStale;
                if (!_seen.TryGetValue(e.Pid, out var seen))
                {
                    // A pid first seen stale starts with StaleObservations 0, so that first
                    // sighting does not count toward StaleMinObservations. It is also not
                    // EverHealthy, so it cannot be reported until it has once been responsive and
                    // not Playing.
                    seen = new Seen { Stale = isStale, StaleSince = isStale ? now : null,
                        EverHealthy = !isStale && e.Status.State != SessionState.Unknown };
                    _seen[e.Pid] = seen;
                }
                else
                {
                    // A fresh stale spell restarts the clock and the counter, so gaps of
                    // responsiveness never add up across separate spells.
                    if (isStale && !seen.Stale)
                    {
                        seen.StaleSince = now;
                        seen.StaleReported = false;
                        seen.StaleObservations = 0;
                    }
                    // The poll that starts a spell counts as observation 1, since the reset above
                    // runs first.
                    if (isStale) seen.StaleObservations++;
                    // If at least half of a fleet of 3+ entries looks stale at once, a collective delay is more
                    // likely than every client freezing together, so such a burst waits out twice as long
                    // before reporting. A 1-2 session fleet is exempt, since there every entry being stale
                    // is a plausible genuine freeze.
                    var graceNeeded = (entries.Count >= 3 && entries.Count(x => x.IsStale) * 2 >= entries.Count)
                        ? StaleGrace + StaleGrace
                        : StaleGrace;
                    // Worked example with StaleGrace 30 s, StaleMinObservations 3 and a 10 s poll:
                    // stale at t=0, 10, 20 and 30 gives counts 1 to 4, and the report comes at
                    // t=30, the first poll where both limits are met. In a fleet of 4 with 2
                    // stale, the grace doubles to 60 s. StaleSince is always set while stale, so
                    // the fallback only yields zero elapsed time.
                    if (isStale && seen.EverHealthy && _primed
                        && !seen.StaleReported && seen.StaleObservations >= StaleMinObservations
                        && now - (seen.StaleSince ?? now) >= graceNeeded)
                    {
                        seen.StaleReported = true;
                        fresh.Add(new SessionHealthEvent(now, SessionHealthKind.BecameStale, e.Pid, e.SessionName, e.Label, e.Server));
                    }
                    else if (!isStale && seen.Stale)
                    {
                        // Recovered is logged only when the staleness was itself reported; a spell
                        // that ended before being reported clears silently.
                        if (seen.StaleReported && seen.EverHealthy && _primed)
                            fresh.Add(new SessionHealthEvent(now, SessionHealthKind.Recovered, e.Pid, e.SessionName, e.Label, e.Server));
                        seen.StaleSince = null;
                        seen.StaleReported = false;
                        seen.StaleObservations = 0;
                    }
                    // Updated only after both checks, because they compare against the previous
                    // poll's value.
                    seen.Stale = isStale;
                    // Latched. Once set, it is never cleared for this pid.
                    if (!isStale && e.Status.State != SessionState.Unknown) seen.EverHealthy = true;
                }
                // Latched: once a session has reached a character, vanishing unasked counts as a loss.
                if (e.Status.State == SessionState.Populated) seen.ReachedCharacter = true;
                // Refreshed every poll so a departure event carries the last known name, label and
                // server.
                seen.SessionName = e.SessionName; seen.Label = e.Label; seen.Server = e.Server;
            }
            // ToList copies the keys first; removing from _seen while enumerating it would throw.
            foreach (var pid in _seen.Keys.Where(p => !live.Contains(p)).ToList())
            {
                var seen = _seen[pid];
                _seen.Remove(pid);
                // Consumed even on the baseline poll, so a stale ExpectExit cannot later mark an
                // unrelated close as clean.
                var expected = _expectedExit.Remove(pid);
                if (!_primed) continue;                        // first poll is the baseline - nothing "departed" yet
                // An intentional close, or a session that never reached a character, is a clean close
                // rather than a crash.
                var kind = expected || !seen.ReachedCharacter ? SessionHealthKind.Closed
                    : ExternallyStopped(pid) ? SessionHealthKind.ClosedExternally
                    : SessionHealthKind.Lost;
                var ev = new SessionHealthEvent(now, kind, pid, seen.SessionName, seen.Label, seen.Server);
                fresh.Add(ev);
                // Only Lost reaches the unresolved list and the recovery queue; Closed and
                // ClosedExternally are log-only.
                if (kind == SessionHealthKind.Lost)
                {
                    _lost.Add(ev);
                    if (AutoRecoveryEnabled && RecoveryHook is not null) recovery.Add(ev);
                }
            }
            // Set after the first call, so the baseline poll produces no departure, stale or
            // recovered events.
            _primed = true;

            foreach (var e in fresh)
            {
                _events.Add(e);
                if (!e.IsAlert) continue;                      // Closed / Recovered: log and badge only, never its own toast
                // Per (pid, kind) suppression: a repeat inside AlertInterval is still logged above
                // but does not join a toast. With a 10 s interval, Lost for the same pid at t=0
                // and t=6 toasts once.
                if (_lastAlerted.TryGetValue((e.Pid, e.Kind), out var lastForKey) && now - lastForKey < AlertInterval) continue;
                _lastAlerted[(e.Pid, e.Kind)] = now;
                _pending.Add(e);
            }
            // Drops the oldest entries; _lost gets the same cap below.
            if (_events.Count > MaxEvents) _events.RemoveRange(0, _events.Count - MaxEvents);
            if (_lost.Count > MaxEvents) _lost.RemoveRange(0, _lost.Count - MaxEvents);
            // Prune any expired per-key dedupe entry (not just the ones surfaced this call) so the map's
            // bounded by actual traffic volume rather than growing forever across distinct pids/kinds over
            // the monitor's lifetime. A lapsed suppression window only ever makes the next iteration's
            // TryGetValue a miss - identical to it never having been recorded, which is all the dedupe
            // logic above needs.
            foreach (var key in _lastAlerted.Where(kv => now - kv.Value >= AlertInterval).Select(kv => kv.Key).ToList())
                _lastAlerted.Remove(key);
            // There is no timer. An alert held back by the interval waits for a later Observe
            // call. For example, after a toast at t=0, an alert at t=4 is only shown at the first
            // poll at or after t=10, together with anything else pending.
            if (_pending.Count > 0 && (_lastAlertAt is not { } lastAlertAt || now - lastAlertAt >= AlertInterval))
            {
                // Copied because _pending is cleared right after.
                batch = new SessionHealthAlert(now, _pending.ToList());
                _pending.Clear();
                _lastAlertAt = now;
            }
        }
        // Outside the lock - a hook that re-enters the monitor (Observe, ExpectExit) must not run while the
        // lock is held.
        foreach (var ev in recovery)
        {
            // The hook is re-read here, so if it is set to null after losses were queued, those
            // calls are skipped.
            try { RecoveryHook?.Invoke(ev); }
            catch { /* a hook fault must not take the monitor down with it */ }
        }
        // Alert and Changed run on the caller's thread with the lock released.
        if (batch is not null) Alert?.Invoke(batch);
        // Raised on every call, even when nothing changed, so subscribers can treat it as a
        // refresh tick.
        Changed?.Invoke();
    }

    public void Dispose()
    {
        // Removing a handler that is not attached does nothing, so a repeated Dispose is harmless.
        if (_roster is not null) _roster.Refreshed -= OnRefreshed;
    }

    /// <summary>
    /// A class, not a struct, so the instance returned by TryGetValue is the one stored, and field
    /// writes persist without writing it back.
    /// </summary>
    private sealed class Seen
    {
        public bool Stale;
        public bool EverHealthy;
        public DateTime? StaleSince;
        public bool StaleReported;
        public int StaleObservations;
        public bool ReachedCharacter;
        public string SessionName = "";
        public string Label = "";
        public string Server = "";
    }
}
