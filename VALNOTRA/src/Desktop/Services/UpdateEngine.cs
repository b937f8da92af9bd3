/*
 * Runs an update check, download and apply cycle against a backend that the injected factory
 * builds for each check, and reports progress through the publish callback as a status with a
 * resource key and arguments. CheckAsync builds the backend from the settings, asks it for an
 * offer, may download that offer, and keeps both the backend and the offer. Apply later hands the
 * stored offer to the backend, but only after the optional guard allows it. SetChannel and
 * SettingsChanged move the engine back to a neutral state when settings change. A lock on _gate
 * covers the entry checks of CheckAsync, the channel switch and the one-time offer notice.
 */
using System;
using System.Threading.Tasks;
using VALNOTRA.Desktop.Models;
using VALNOTRA.Detection;

namespace VALNOTRA.Desktop.Services;

public sealed class UpdateEngine
{
    /// <summary>
    /// Shared with the caller and written by SetChannel, which sets Channel.
    /// </summary>
    private readonly UpdateSettings _settings;
    private readonly Func<UpdateSettings, string, IUpdateBackend> _factory;
    /// <summary>
    /// When this is null, EvaluateApply always allows the apply and uses _noGuardText as its
    /// message.
    /// </summary>
    private readonly UpdateApplyGuard? _guard;
    private readonly Action<UpdateStatus> _publish;
    private readonly string _noGuardText;
    private readonly object _gate = new();

    /// <summary>
    /// Set by a check that reached the backend, and cleared by SetChannel; Apply needs both this
    /// and _pending.
    /// </summary>
    private IUpdateBackend? _backend;
    private UpdateOffer? _pending;

    public UpdateEngine(UpdateSettings settings,
        Func<UpdateSettings, string, IUpdateBackend> backendFactory,
        UpdateApplyGuard? guard, Action<UpdateStatus> publish, string noGuardText = "")
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _factory = backendFactory ?? throw new ArgumentNullException(nameof(backendFactory));
        _guard = guard;
        _publish = publish ?? throw new ArgumentNullException(nameof(publish));
        _noGuardText = noGuardText;
        State = UpdateState.Disabled;
    }

    public UpdateState State { get; private set; }

    public Action<string>? Log { get; set; }

    /// <summary>
    /// Exceptions from the Log callback are swallowed, so a failing logger cannot abort a check or
    /// an apply.
    /// </summary>
    private void Note(string message)
    {
        try { Log?.Invoke(message); } catch { }
    }

    private string _offerNotified = "";

    public Action<string>? OfferFound { get; set; }

    /// <summary>
    /// Raises OfferFound only when the version differs from the last one notified, so "2.1", "2.1"
    /// raises once, while "2.1", "2.2", "2.1" raises three times; the version is recorded under the
    /// lock and the callback runs outside it.
    /// </summary>
    private void NotifyOfferOnce(string version)
    {
        lock (_gate)
        {
            if (string.Equals(_offerNotified, version, StringComparison.Ordinal)) return;
            _offerNotified = version;
        }
        try { OfferFound?.Invoke(version); } catch { }
    }

    public bool CanApply => State == UpdateState.ReadyToApply && _pending != null;

    /// <summary>
    /// Picks the idle resource key: off when disabled, NoFeed when the effective feed URL is empty,
    /// otherwise On.
    /// </summary>
    public string IdleKey()
    {
        if (!_settings.Enabled) return "Update_StatusOff";
        return _settings.EffectiveFeedUrl().Length == 0 ? "Update_StatusOnNoFeed" : "Update_StatusOn";
    }

    private void Set(UpdateState s, string key, params object?[] args)
    {
        State = s;
        _publish(new UpdateStatus(s, key, args));
    }

    public async Task CheckAsync(bool download = true)
    {
        // Returns quietly while a check or download is running or a downloaded offer waits, and
        // claims Checking before releasing the lock so concurrent callers stop here.
        lock (_gate)
        {
            if (State is UpdateState.Checking or UpdateState.Downloading) return;
            if (State == UpdateState.ReadyToApply && _pending != null) return;
            if (!_settings.Enabled || _settings.EffectiveFeedUrl().Length == 0)
            {
                Set(UpdateState.Disabled, IdleKey());
                return;
            }
            State = UpdateState.Checking;
        }

        try
        {
            IUpdateBackend backend;
            try
            {
                // A factory failure is reported as an unavailable error carrying its message.
                backend = _factory(_settings, _settings.EffectiveFeedUrl());
            }
            catch (Exception ex)
            {
                Set(UpdateState.Error, "Update_StatusUnavailableFmt", ex.Message);
                return;
            }
            if (!backend.IsInstalled)
            {
                Set(UpdateState.NotInstalled, "Update_StatusNotInstalled");
                return;
            }
            // Kept even if the check below later fails.
            _backend = backend;

            Set(UpdateState.Checking, "Update_StatusChecking");
            Note("check: started, channel=" + _settings.EffectiveChannel() + ", download=" + (download ? "yes" : "no"));
            // With ConfigureAwait(false) the rest of the method may run on a pool thread, so
            // _publish and the callbacks may be called off the caller's thread.
            var offer = await backend.CheckAsync().ConfigureAwait(false);
            if (offer == null)
            {
                Note("check: up to date, nothing newer on the channel");
                Set(UpdateState.UpToDate, "Update_StatusUpToDate");
                return;
            }
            Note("check: update found, version " + offer.Version);
            // Keeps the current state and sends no key, only the version, so listeners learn of
            // the offer before the download decision.
            _publish(new UpdateStatus(State, null, Array.Empty<object?>(), null, offer.Version));
            NotifyOfferOnce(offer.Version);

            // Stops at Available without setting _pending, so Apply stays refused until a later
            // check downloads.
            if (!download)
            {
                Set(UpdateState.Available, "Update_StatusAvailableFmt", offer.Version);
                return;
            }

            Set(UpdateState.Downloading, "Update_StatusDownloadingFmt", offer.Version);
            Note("download: started, version " + offer.Version);
            await backend.DownloadAsync(offer).ConfigureAwait(false);
            // Assigned only after the download finishes, so CanApply is false throughout the
            // download.
            _pending = offer;
            Note("download: finished, version " + offer.Version + " is ready to apply");
            Set(UpdateState.ReadyToApply, "Update_StatusReadyFmt", offer.Version);
        }
        catch (Exception ex) when (IsFeedMissing(ex))
        {
            Note("check: no release list on channel " + _settings.EffectiveChannel() + " yet");
            Set(UpdateState.UpToDate, "Update_StatusNoReleaseYetFmt", _settings.EffectiveChannel());
        }
        catch (Exception ex)
        {
            Note("check or download failed: " + ex.Message);
            Set(UpdateState.Error, "Update_StatusCheckFailedFmt", ex.Message);
        }
    }

    /// <summary>
    /// Walks the inner-exception chain, so a wrapper around an HttpRequestException with NotFound
    /// counts as a missing feed; any other status, or none, returns false.
    /// </summary>
    public static bool IsFeedMissing(Exception ex)
    {
        for (var e = ex; e != null; e = e.InnerException)
        {
            if (e is System.Net.Http.HttpRequestException h && h.StatusCode == System.Net.HttpStatusCode.NotFound)
                return true;
        }
        return false;
    }

    public UpdateApplyVerdict EvaluateApply()
        => _guard?.Evaluate() ?? new UpdateApplyVerdict(true, new GameProcess[0], new string[0], _noGuardText);

    public bool Apply()
    {
        try
        {
            // Returns false without publishing when nothing is downloaded and ready.
            if (_backend == null || _pending == null || State != UpdateState.ReadyToApply) return false;
            var verdict = EvaluateApply();
            if (!verdict.Allowed)
            {
                Note("apply: refused, " + verdict.Message);
                // A refusal keeps ReadyToApply and publishes the guard's raw message with no key,
                // so the user can retry.
                State = UpdateState.ReadyToApply;
                _publish(new UpdateStatus(State, null, Array.Empty<object?>(), verdict.Message, null));
                return false;
            }
            Note("apply: confirmed, handing version " + _pending.Version + " to the updater (the app restarts)");
            // State is not changed on success; the backend is expected to restart the app.
            _backend.ApplyAndRestart(_pending);
            return true;
        }
        catch (Exception ex)
        {
            Note("apply failed: " + ex.Message);
            Set(UpdateState.Error, "Update_StatusApplyFailedFmt", ex.Message);
            return false;
        }
    }

    public bool SetChannel(string? channel)
    {
        // Only "beta", trimmed and in any case, stays beta; null or anything else becomes stable,
        // e.g. " BETA " gives "beta" and "nightly" gives "stable".
        var normalized = string.Equals((channel ?? "").Trim(), "beta", StringComparison.OrdinalIgnoreCase) ? "beta" : "stable";
        lock (_gate)
        {
            if (_settings.EffectiveChannel() == normalized) return false;
            _settings.Channel = normalized;
            Note("channel: switched to " + normalized);
            // Drops the offer and the backend so a download made for the old channel cannot be
            // applied.
            _pending = null;
            _backend = null;
            Set(UpdateState.UpToDate, normalized == "beta" ? "Update_StatusChannelBeta" : "Update_StatusChannelStable");
            return true;
        }
    }

    public void SettingsChanged()
    {
        // Checking, Downloading, ReadyToApply, Idle and Applying are left alone, so work in
        // progress and a pending update stay visible.
        if (State is UpdateState.Disabled or UpdateState.NotInstalled or UpdateState.UpToDate
            or UpdateState.Available or UpdateState.Error)
        {
            Set(UpdateState.Disabled, IdleKey());
        }
    }
}
