using VALNOTRA.Desktop.Dialogs;

namespace VALNOTRA.Desktop.Services;

/// <summary>
/// Wires the roster-derived monitor to a toast and, behind a default-OFF switch, to the existing
/// ownership-gated relaunch. Subscribes to no second ticker - the monitor's own call drives it.
/// </summary>
public sealed class SessionAlertService : IDisposable
{
    private readonly SessionHealthMonitor _monitor;
    private readonly IToastNotifier _toast;
    private readonly AccountStore _accounts;
    private readonly Func<RelaunchRequest, Task<RelaunchResult>> _relaunch;
    private readonly Func<string, bool> _isRunning;
    private readonly Func<DateTime> _clock;
    private readonly Func<string, string>? _text;
    private readonly System.Threading.SemaphoreSlim _relaunchGate = new(1, 1);
    private readonly AutoRelaunchPolicy _policy = new();

    /// <param name="relaunch">The standing respawn operation (captured launch params).</param>
    public SessionAlertService(
        SessionHealthMonitor monitor,
        AlertSettings settings,
        IToastNotifier toast,
        AccountStore accounts,
        Func<RelaunchRequest, Task<RelaunchResult>> relaunch,
        Func<string, bool> isCharacterRunning,
        Func<DateTime>? clock = null,
        System.Func<string, string>? text = null)
    {
        _text = text;
        _monitor = monitor;
        Settings = settings;
        _toast = toast;
        _accounts = accounts;
        _relaunch = relaunch;
        _isRunning = isCharacterRunning;
        // The default clock is UTC because the policy compares it against stored UTC attempt
        // times.
        _clock = clock ?? (() => DateTime.UtcNow);

        _monitor.Alert += OnAlert;
        // Assigning the hook replaces any previous one; Dispose sets it back to null.
        _monitor.RecoveryHook = OnLost;
        // Call this again after changing Settings so the monitor's recovery switch follows
        // AutoRelaunchEnabled.
        ApplySettings();
    }

    public AlertSettings Settings { get; }
    /// <summary>Observer for each auto-relaunch outcome (character, ok, message). Null default.</summary>
    public Action<string, bool, string>? RelaunchNotify { get; set; }

    public void ApplySettings() => _monitor.AutoRecoveryEnabled = Settings.AutoRelaunchEnabled;
    /// <summary>
    /// The task of the MOST RECENT relaunch attempt, so a test can await it deterministically instead
    /// of polling. Null until the first relaunch.
    /// </summary>
    public System.Threading.Tasks.Task? LastRelaunch { get; private set; }

    private void OnAlert(SessionHealthAlert a)
    {
        if (!Settings.ToastsEnabled) return;
        // The per-alert switches honor their meaning here. "New lost session" follows
        // system.client_lost and "unresponsive episode" follows system.client_not_responding;
        // a dispatch with neither kind left is dropped entirely.
        if (AlertIsOn is { } on)
        {
            // Every kind other than Lost follows the not-responding switch.
            var kept = a.Events.Where(e => on(e.Kind == SessionHealthKind.Lost ? "system.client_lost" : "system.client_not_responding")).ToList();
            if (kept.Count == 0) return;
            // The alert is rebuilt only when events were dropped, so its title, message and
            // LostCount describe only the kept ones.
            if (kept.Count != a.Events.Count) a = new(a.AtUtc, kept);
        }
        try { _toast.Show(a.TitleText(_text), a.MessageText(_text), a.LostCount > 0 ? AlertLevel.Error : AlertLevel.Warning); }
        catch { /* a toast failure must not surface as a roster error */ }
    }

    private void OnLost(SessionHealthEvent ev)
    {
        // One policy instance is used for every call, because it holds the per-character attempt
        // history the cap depends on.
        var decision = _policy.Decide(ev, Settings, _accounts, _isRunning, _clock(), _text);
        if (!decision.Relaunch)
        {
            // Refusals are silent when auto-relaunch is off; otherwise every lost session would
            // raise a second toast.
            if (Settings.AutoRelaunchEnabled && Settings.ToastsEnabled)
                try { _toast.Show(Localization.LocFormat.Text(_text, "Relaunch_NotRelaunchingFmt", "Not relaunching {0}", ev.Label), decision.Reason, AlertLevel.Warning); }
                catch { }
            return;
        }

        // Decide always attaches a request when it returns Relaunch true.
        var req = decision.Request!;
        // LATEST, not first: a fresh client that is lost again later must be able to relaunch again
        LastRelaunch = System.Threading.Tasks.Task.Run(async () =>
        {
            // one at a time: two simultaneous relaunches of the same account step on its .ss files
            await _relaunchGate.WaitAsync().ConfigureAwait(false);
            try
            {
                // Settings is read when the task runs, so a toast switch changed while waiting for
                // the semaphore still applies.
                if (Settings.ToastsEnabled)
                    _toast.Show(Localization.LocFormat.Text(_text, "Relaunch_RelaunchingFmt", "Relaunching {0}", req.Character), Localization.LocFormat.Text(_text, "Relaunch_RespawnBody", "The session was lost; re-spawning it."), AlertLevel.Info);

                RelaunchResult result;
                // A throwing relaunch becomes a failed result, so the observer and the final toast
                // still run.
                try { result = await _relaunch(req).ConfigureAwait(false); }
                catch (Exception ex) { result = new(false, ex.Message); }

                // An observer exception is swallowed so that the final toast is still shown.
                try { RelaunchNotify?.Invoke(req.Character, result.Ok, result.Message); } catch { }

                if (Settings.ToastsEnabled)
                    _toast.Show(result.Ok ? Localization.LocFormat.Text(_text, "Relaunch_RelaunchedFmt", "Relaunched {0}", req.Character) : Localization.LocFormat.Text(_text, "Relaunch_FailedFmt", "Relaunch failed: {0}", req.Character),
                                result.Message, result.Ok ? AlertLevel.Success : AlertLevel.Error);
            }
            catch { /* never surface as a roster error */ }
            finally { _relaunchGate.Release(); }
        });
    }

    /// <summary>The per-alert switch the alert service filters by.</summary>
    public Func<string, bool>? AlertIsOn { get; set; }

    /// <summary>
    /// This only stops new alerts and relaunch requests; a relaunch task already started still runs
    /// to its end.
    /// </summary>
    public void Dispose()
    {
        _monitor.Alert -= OnAlert;
        _monitor.RecoveryHook = null;
        _monitor.AutoRecoveryEnabled = false;
    }
}
