using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using VALNOTRA.Desktop.Localization;
using VALNOTRA.Desktop.Models;
using VALNOTRA.Desktop.Mvvm;
using VALNOTRA.Desktop.Services;

namespace VALNOTRA.Desktop.ViewModels;

/// <summary>
/// Instance-health monitor: a health level per session, derived
/// READ-ONLY from what the client already publishes (render frame time,
/// control-pipe responsiveness, poll timer) - nothing here drives the
/// game or changes any client behaviour. The card shows the headline
/// metrics a crashed-but-lingering (network-DC) client betrays within
/// seconds: frame rate frozen or collapsed, control pipe silent, process
/// gone.
/// </summary>
public sealed class HealthThresholds
{
    public double FrozenStaleMs { get; set; } = 3000;   // no fresh render this long -> Frozen
    public double LowFps { get; set; } = 15;            // frame stat below this -> Degraded
    public double SlowFrameP95Ms { get; set; } = 100;    // p95 frame time above this -> Degraded (hitching)
    public int SlowWindowPollMs { get; set; } = 500;     // window poll slower than this -> Degraded
    // Telemetry present but no frames presented this long after overlay
    // (re)start -> Degraded: the client's render thread is wedged, or
    // (deferred-hook mode) the render hook was never installed.
    // 0 disables the check.
    public double OverlayNeverStartedMs { get; set; } = 60000;
}

/// <summary>
/// Pure evaluation of session health from one snapshot - unit-testable
/// without WinForms. Worst signal wins; reasons list every fired signal.
/// </summary>
public static class DashboardHealth
{
    public static (HealthLevel Level, IReadOnlyList<string> Reasons) Evaluate(
        SessionStatus s, HealthThresholds t, long pollSkipsDelta = 0,
        Func<string, string>? text = null)
    {   // text = Localization.I - yields Down/Frozen/Degraded/Starting/Healthy + reasons.
        var reasons = new List<string>();
        var level = HealthLevel.Healthy;
        // Lower HealthLevel values are worse, so the level only ever moves down. The reason is
        // recorded even when the level does not change, which is why every fired signal is listed.
        void Worse(HealthLevel d, string why) { if (d < level) level = d; reasons.Add(why); }

        // Only these three states stop evaluation early. Each one returns a single reason and
        // skips every other signal.
        switch (s.State)
        {
            case SessionState.Unknown:      // first poll still pending
                return (HealthLevel.Starting, new[] { LocFormat.Text(text, "Health_WaitingFirstPoll", "Waiting for the first status poll.") });
            case SessionState.Dead:
                return (HealthLevel.Down, new[] { LocFormat.Text(text, "Health_ProcessGone", "Process is gone.") });
            case SessionState.Disconnected:
                return (HealthLevel.Down, new[] { LocFormat.Text(text, "Health_PipeSilent", "Control pipe is not answering (crashed or wedged client?).") });
        }

        // Stale does not return early. Perf and diagnostics signals still apply on top of the
        // Degraded level.
        if (s.State == SessionState.Stale)
            Worse(HealthLevel.Degraded, LocFormat.Text(text, "Health_OldPayload", "Old payload build (rebuild + re-stage) - no readiness fields."));

        // Render telemetry (only present when the client payload is new
        // enough AND the overlay is drawing). Pre-warmup (render thread not
        // yet completed 120 Present calls) and telemetry-off mean "no
        // signal" - never "unhealthy". Stall age is checked BEFORE the stat
        // gates: frame_ring_fps freezes at its last value when frames stop,
        // so a 28 fps reading frozen for 10 s must read Frozen, not Degraded.
        var p = s.Perf;
        if (p is not null)
        {
            // Missing telemetry only adds a reason. The level stays as it is because silence is
            // not a fault.
            if (!p.Available)
                reasons.Add(LocFormat.Text(text, "Health_NoTelemetryFmt", "No render telemetry: {0}", p.Error));
            else if (p.WarmingUp)
            {
                // Never reached 120 Presents since overlay start. Presents
                // that never start past the threshold read Degraded (client
                // answers pings but the render hook is not firing), not
                // "warming up".
                if (t.OverlayNeverStartedMs > 0 && p.UptimeMs is double up && up > t.OverlayNeverStartedMs)
                    Worse(HealthLevel.Degraded, LocFormat.Text(text, "Health_TelemetryNeverFmt", "Render telemetry never started (uptime {0:0}s) - Present hook not firing (overlay off or deferred-hook mode?).", up / 1000.0));
                else
                    // Starting: informational - telemetry silence is "no
                    // signal", never a fault.
                    Worse(HealthLevel.Starting, p.UptimeMs is double w ? LocFormat.Text(text, "Health_WarmingUpUptimeFmt", "Render telemetry warming up (uptime {0:0}s).", w / 1000.0) : LocFormat.Text(text, "Health_WarmingUp", "Render telemetry warming up."));
            }
            else
            {
                if (p.StaleMs is double age && age > t.FrozenStaleMs)
                    Worse(HealthLevel.Frozen, LocFormat.Text(text, "Health_FrozenFmt", "Render thread frozen for {0:0.#}s.", age / 1000.0));
                else
                {
                    // Both frame-rate gates can fire and both reasons are listed. The tests are
                    // strict, so exactly 15 fps or a p95 of exactly 100 ms does not count.
                    if (p.Fps is double f && f < t.LowFps)
                        Worse(HealthLevel.Degraded, LocFormat.Text(text, "Health_LowFpsFmt", "Low frame rate ({0:0.#} fps).", f));
                    if (p.FrameP95Ms is double p95 && p95 > t.SlowFrameP95Ms)
                        Worse(HealthLevel.Degraded, LocFormat.Text(text, "Health_SlowFramesFmt", "Slow frames (p95 {0:0.#} ms).", p95));
                }
            }
        }

        var d = s.Diagnostics;           // Schema 0 = fields never seen (old client)
        // Schema 0 means the client never sent these fields, so no diagnostics signal is raised.
        if (d.Schema > 0)
        {
            if (d.LastWindowPollMs > t.SlowWindowPollMs)
                Worse(HealthLevel.Degraded, LocFormat.Text(text, "Health_WindowPollFmt", "Window poll slow ({0} ms).", d.LastWindowPollMs));
            if (pollSkipsDelta > 0)
                Worse(HealthLevel.Degraded, LocFormat.Text(text, "Health_PollOverranFmt", "Poll timer overran {0}x since the last check.", pollSkipsDelta));
        }

        // These reasons are informational and leave the level alone, so a Healthy card can still
        // have HasReasons true.
        if (s.State == SessionState.Connected)
            reasons.Add(LocFormat.Text(text, "Health_AtLogin", "At login / character select."));
        else if (s.State == SessionState.InWorld)
            reasons.Add(LocFormat.Text(text, "Health_Zoning", "Zoning - world data not populated yet."));

        return (level, reasons);
    }

    /// <summary>Display label for a health level (English fallback / Localization.I).</summary>
    public static string Describe(HealthLevel l) => Describe(l, null);

    /// <summary>Core locale key for the level's display label (stable across languages).</summary>
    public static string LevelKey(HealthLevel l) => "Dashboard_Level" + l;

    /// <summary>Display label for a health level (text = Localization.I; null/unknown-locale -> English fallback).</summary>
    public static string Describe(HealthLevel l, System.Func<string, string>? text)
        => l switch
        {
            HealthLevel.Down => LocFormat.Text(text, LevelKey(l), "Down"),
            HealthLevel.Frozen => LocFormat.Text(text, LevelKey(l), "Frozen"),
            HealthLevel.Degraded => LocFormat.Text(text, LevelKey(l), "Degraded"),
            HealthLevel.Starting => LocFormat.Text(text, LevelKey(l), "Starting"),
            _ => LocFormat.Text(text, LevelKey(HealthLevel.Healthy), "Healthy"),
        };
}

/// <summary>
/// One wall-tile card: headline vitals + the multibox monitor data
/// (health level, FPS with min/avg over the recent poll window, render
/// frame time, bot/autohunt state, client CPU% and memory). Poll-thread
/// only, like the other view models.
/// </summary>
public sealed class DashboardCard : ObservableBase
{
    public const int HistoryLength = 30;            // samples kept for min/avg (30 x ~2 s poll)
    public const string FpsSessionDownKey = "Dashboard_FpsSessionDown";
    public const string FpsTelemetryOffKey = "Dashboard_FpsTelemetryOff";
    public const string FpsNotAvailableKey = "Dashboard_FpsNotAvailable";
    public const string FpsWarmingUpKey = "Dashboard_FpsWarmingUp";
    public const string FpsFrozenKey = "Dashboard_FpsFrozen";
    public const string FpsValueFmtKey = "Dashboard_FpsValueFmt";
    public const string FpsWithHistoryFmtKey = "Dashboard_FpsWithHistoryFmt";
    public const string FrameFmtKey = "Dashboard_FrameFmt";
    public const string FrameWithTopFmtKey = "Dashboard_FrameWithTopFmt";
    public const string BotFmtKey = "Dashboard_BotFmt";
    public const string ScriptsFmtKey = "Dashboard_ScriptsFmt";
    public const string DiagFmtKey = "Dashboard_DiagFmt";
    public const string NotPolledYetKey = "Dashboard_NotPolledYet";
    public const string PolledAgoFmtKey = "Dashboard_PolledAgoFmt";
    public const string ProcessNotAvailableKey = "Dashboard_ProcessNotAvailable";
    public const string CpuFmtKey = "Dashboard_CpuFmt";
    public const string CpuPendingKey = "Dashboard_CpuPending";
    public const string ProcessFmtKey = "Dashboard_ProcessFmt";

    private readonly Func<string, string>? _text;

    /// <summary>True when the session is past the down/unknown states and publishes telemetry.</summary>
    public static bool LiveTelemetry(SessionStatus s)
        => s.State is not (SessionState.Unknown or SessionState.Dead or SessionState.Disconnected);

    private string T(string key, string english, params object[] args) => LocFormat.Text(_text, key, english, args);

    private readonly Queue<double> _fps = new();
    private double _hp;                 // 0..1 fill fractions (..Percent clamps to 0..100)
    private double _power;              // fields (not properties on a computed base) so the
    private HealthLevel _level = HealthLevel.Starting;   // projection-change guard in
    private string _reasons = "";        // Set() can compare them - Raise-only members would
    private string _fpsText = "";        // report changed on every 2 s poll and rebuild the
    private string _frameText = "";      // whole wall each time
    private string _botText = "";
    private string _diagText = "";
    private string _processText = "";
    private string _lastSeen = "";
    private System.Nullable<long> _lastPollSkips;
    private long _lastSkipsDelta;
    private System.DateTime _lastPollUtc;
    private SessionPerf? _lastPerf;
    private ProcessSample? _lastSample;

    public DashboardCard(VALNOTRA.Desktop.Services.RosterEntry entry, Func<VALNOTRA.Desktop.Services.RosterEntry, Task>? focus = null, Func<string, string>? text = null)
    {
        _text = text;
        Entry = entry;
        // A null focus callback still gives the command a completed task.
        FocusCmd = new Cmd(() => focus?.Invoke(entry) ?? Task.CompletedTask);
    }

    public VALNOTRA.Desktop.Services.RosterEntry Entry { get; }
    public int Pid => Entry.Pid;
    public Cmd FocusCmd { get; }

    public HealthLevel Level
    {
        get => _level;
        // Dependent properties are raised only when the level actually changes.
        private set { if (Set(ref _level, value)) { Raise(nameof(LevelText)); Raise(nameof(IsCritical)); Raise(nameof(IsWarning)); Raise(nameof(IsHealthy)); } }
    }

    public string LevelText => DashboardHealth.Describe(_level, _text);
    public bool IsCritical => _level is HealthLevel.Down or HealthLevel.Frozen;
    public bool IsWarning => _level is HealthLevel.Degraded or HealthLevel.Starting;
    public bool IsHealthy => _level == HealthLevel.Healthy;

    public string Reasons
    {
        get => _reasons;
        private set { if (Set(ref _reasons, value)) Raise(nameof(HasReasons)); }
    }

    public bool HasReasons => _reasons.Length > 0;

    public string FpsText { get => _fpsText; private set => Set(ref _fpsText, value); }
    public string FrameText { get => _frameText; private set => Set(ref _frameText, value); }
    public string BotText { get => _botText; private set => Set(ref _botText, value); }
    public string DiagText { get => _diagText; private set => Set(ref _diagText, value); }
    public string ProcessText { get => _processText; private set => Set(ref _processText, value); }
    public string LastSeenText { get => _lastSeen; private set => Set(ref _lastSeen, value); }
    public double HealthFraction { get => _hp; private set => Set(ref _hp, value); }
    public double PowerFraction { get => _power; private set => Set(ref _power, value); }

    /// <summary>Recent successful fps samples (oldest first) - feeds the sparkline.</summary>
    public IReadOnlyList<double> FpsHistory => _fps.ToList();
    /// <summary>
    /// Both are null until the first sample, which selects the plain "{0} fps" text.
    /// </summary>
    public double? FpsMin => _fps.Count == 0 ? null : _fps.Min();
    public double? FpsAvg => _fps.Count == 0 ? null : _fps.Average();

    /// <summary>Client CPU % over the last poll interval (null until 2 samples exist).</summary>
    public double? CpuPercent { get; private set; }
    /// <summary>Client private (committed) memory in bytes.</summary>
    public long? WorkingSetBytes { get; private set; }

    /// <summary>
    /// Uses invariant culture and at most one decimal, so 60.0 becomes "60" and 12.25 becomes
    /// "12.3" whatever the UI locale is.
    /// </summary>
    private static string N(double v) => v.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);

    public void Update(HealthThresholds t, System.DateTime nowUtc)
    {
        var s = Entry.Status;
        // This compares timestamps rather than states, so a poll that lands back on the same state
        // is still counted as new.
        var fresh = s.LastPollUtc != _lastPollUtc;     // back/forward to a state re-reached on a NEW poll must record it
        _lastPollUtc = s.LastPollUtc;
        // Poll-overrun delta: only between successful polls of a live card
        // (a pipe gap inflates PollSkips legitimately and must not flag later).
        var skipsDelta = _lastSkipsDelta;
        if (fresh && LiveTelemetry(s) && s.Diagnostics.Schema > 0)
        {
            // `_lastPollSkips ?? 0` binds to the whole subtraction, so on the first live poll
            // (`_lastPollSkips` null) the difference is null and the delta becomes 0. That first
            // poll only sets the baseline. For example, 7 then 10 gives 3; a counter that drops
            // (10 then 2) gives 0 instead of a negative value.
            skipsDelta = s.Diagnostics.PollSkips > (_lastPollSkips ?? 0) ? s.Diagnostics.PollSkips - _lastPollSkips ?? 0 : 0;
            _lastPollSkips = s.Diagnostics.PollSkips;
            _lastSkipsDelta = skipsDelta;
        }
        var (level, reasons) = DashboardHealth.Evaluate(s, t, skipsDelta, _text);
        Level = level;
        // An empty reasons list joins to "", which makes HasReasons false.
        Reasons = string.Join(Environment.NewLine, reasons);

        // Percent becomes a fraction, so 75 becomes 0.75.
        HealthFraction = s.HealthPercent / 100.0;
        PowerFraction = s.PowerPercent / 100.0;

        var prof = LiveTelemetry(s) ? s.Perf : null;
        // This repeats Evaluate's Frozen test: when frames stop, the reported FPS stays at its
        // last value, and it must not be sampled or displayed as current.
        bool renderGap = prof?.StaleMs is double a && a > t.FrozenStaleMs;
        // The same Perf instance seen again is not sampled twice, so extra Update calls between
        // polls do not duplicate FPS samples. Samples taken during warm-up, an error or a render
        // gap are skipped so a frozen reading cannot pull down min/avg.
        if (prof is { Available: true, WarmingUp: false } && prof.Fps is double fps && !renderGap && !ReferenceEquals(prof, _lastPerf))
        {
            _lastPerf = prof;            // sample only successful, fresh stats
            _fps.Enqueue(fps);
            while (_fps.Count > HistoryLength) _fps.Dequeue();
        }

        // When the session is down, the FPS history and ProcessText are kept. Only the per-poll
        // texts are cleared.
        if (!LiveTelemetry(s))
        {
            FpsText = T(FpsSessionDownKey, "fps n/a (session down)");
            FrameText = BotText = DiagText = "";
            LastSeenText = LastSeen(s, nowUtc);
            // FpsHistory/FpsMin/FpsAvg + LevelText are computed and have no
            // setter of their own, so they are raised explicitly.
            Raise(nameof(FpsHistory)); Raise(nameof(FpsMin)); Raise(nameof(FpsAvg)); Raise(nameof(LevelText));
            return;
        }

        // "?" covers stats that are available but have no FPS value.
        var fpsNow = prof?.Fps is double fn ? N(fn) : "?";
        FpsText = prof is null ? T(FpsTelemetryOffKey, "fps n/a (telemetry off)")
                  : !prof.Available ? T(FpsNotAvailableKey, "fps n/a")
                  : prof.WarmingUp ? T(FpsWarmingUpKey, "fps warming up")
                  : renderGap ? T(FpsFrozenKey, "fps stale (render thread frozen)")
                  : FpsMin is double mn && FpsAvg is double av
                      ? T(FpsWithHistoryFmtKey, "{0} fps (min {1} / avg {2} over {3} s)", fpsNow, N(mn), N(av), _fps.Count * 2)
                      : T(FpsValueFmtKey, "{0} fps", fpsNow);

        FrameText = prof is { Available: true, WarmingUp: false }
            ? (string.IsNullOrEmpty(prof.Top) || prof.Top == "-")
                ? T(FrameFmtKey, "frame avg {0} / p95 {1} / max {2} ms - render age {3} s", N(prof.FrameAvgMs ?? 0), N(prof.FrameP95Ms ?? 0), N(prof.FrameMaxMs ?? 0), N((prof.StaleMs ?? 0) / 1000))
                : T(FrameWithTopFmtKey, "frame avg {0} / p95 {1} / max {2} ms - render age {3} s - top {4}", N(prof.FrameAvgMs ?? 0), N(prof.FrameP95Ms ?? 0), N(prof.FrameMaxMs ?? 0), N((prof.StaleMs ?? 0) / 1000), prof.Top)
            : "";

        BotText = prof is { Available: true, WarmingUp: false }
            ? T(BotFmtKey, "combat {0} - autohunt {1} - {2} script(s) - overlay {3}", Or(prof.Pulse), Or(prof.AutoHunt), prof.Fibers ?? s.Diagnostics.Fibers, Or(prof.Overlay))
            : s.Diagnostics.Schema > 0 ? T(ScriptsFmtKey, "{0} script(s)", s.Diagnostics.Fibers) : "";

        DiagText = s.Diagnostics.Schema > 0
            ? T(DiagFmtKey, "window poll {0} ms - poll overruns {1} - combat read {2} ms - pulse {3} ms",
                s.Diagnostics.LastWindowPollMs, s.Diagnostics.PollSkips, s.Diagnostics.EnrichMs, s.Diagnostics.PulseMs)
            : "";

        LastSeenText = LastSeen(s, nowUtc);
        Raise(nameof(FpsHistory)); Raise(nameof(FpsMin)); Raise(nameof(FpsAvg)); Raise(nameof(LevelText));
    }

    /// <summary>
    /// A default LastPollUtc means the session was never polled. Max(0, ...) keeps clock skew from
    /// showing a negative age.
    /// </summary>
    private string LastSeen(SessionStatus s, System.DateTime nowUtc)
        => s.LastPollUtc != default ? T(PolledAgoFmtKey, "polled {0} s ago", System.Math.Max(0, (nowUtc - s.LastPollUtc).TotalSeconds).ToString("0", System.Globalization.CultureInfo.InvariantCulture)) : T(NotPolledYetKey, "not polled yet");

    // Pulse/AutoHunt are only booleans for old rosters; new rosters carry
    // "running"/"idle" (+ "-" when the bot wasn't told).
    private static string Or(string? s) => string.IsNullOrEmpty(s) ? "n/a" : s;

    public void ApplyProcessSample(ProcessSample? sample)
    {
        // A null sample does not replace `_lastSample`, so the next real sample is measured
        // against the last good one.
        CpuPercent = SystemProcessMetrics.CpuPercent(_lastSample, sample, estimatedCoreCount: 0);
        WorkingSetBytes = sample?.WorkingSetBytes;
        if (sample is not null)
            _lastSample = sample;
        ProcessText = sample is null ? T(ProcessNotAvailableKey, "process n/a")
            : T(ProcessFmtKey, "{0} - {1:0.0} GB", CpuPercent is double c ? T(CpuFmtKey, "CPU {0:0}%", c) : T(CpuPendingKey, "CPU ..."), sample.WorkingSetBytes / 1024.0 / 1024 / 1024);
        Raise(nameof(CpuPercent)); Raise(nameof(WorkingSetBytes));
    }
}
