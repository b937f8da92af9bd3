/*
 * Sends one alert to every service in Services at the same time and returns one result per
 * service, in that order. Each service first passes a chain of gates: the chosen set, the enabled
 * flag, configuration, a registered sender and a sliding-window rate limit. Only then is it sent,
 * with a timeout on each attempt and a bounded retry. The recent send times and the last result
 * per service are shared by concurrent tasks, so both are read and written only under _gate.
 */
using System.Net.Http;
using System.Threading;

namespace VALNOTRA.Desktop.Notifications;

public sealed class AlertBroadcaster
{
    /// <summary>
    /// BroadcastAsync runs once per entry here, so this array sets both how many results come back
    /// and their order, whether each one was sent, skipped or failed.
    /// </summary>
    public static readonly NotifyService[] Services =
        { NotifyService.Pushover, NotifyService.Ntfy, NotifyService.Discord };

    readonly Dictionary<NotifyService, IAlertSender> _senders;
    readonly Func<DateTime> _clock;
    readonly Func<TimeSpan, CancellationToken, Task> _delay;
    readonly TimeSpan _timeout, _rateWindow, _retryFloor, _retryCap;
    readonly int _maxAttempts, _rateMax;
    readonly Dictionary<NotifyService, Queue<DateTime>> _recent = new();
    readonly Dictionary<NotifyService, DeliveryResult> _last = new();
    readonly object _gate = new();

    public AlertBroadcaster(IEnumerable<IAlertSender> senders,
        Func<DateTime>? clock = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null,
        TimeSpan? perServiceTimeout = null,
        int maxAttempts = 2,
        int rateLimitPerWindow = 20,
        TimeSpan? rateWindow = null,
        TimeSpan? retryFloor = null,
        TimeSpan? retryCap = null)
    {
        // ToDictionary throws when two senders report the same Service, so duplicate senders make
        // construction fail.
        _senders = senders.ToDictionary(s => s.Service);
        _clock = clock ?? (() => DateTime.UtcNow);
        _delay = delay ?? ((t, ct) => Task.Delay(t, ct));
        _timeout = perServiceTimeout ?? TimeSpan.FromSeconds(10);
        // An out-of-range count is pulled into 1 to 5. For example, 0 becomes a single try and 9
        // becomes five tries.
        _maxAttempts = Math.Clamp(maxAttempts, 1, 5);
        _rateMax = Math.Max(1, rateLimitPerWindow);
        _rateWindow = rateWindow ?? TimeSpan.FromMinutes(1);
        _retryFloor = retryFloor ?? TimeSpan.FromSeconds(5);
        _retryCap = retryCap ?? TimeSpan.FromSeconds(15);
    }

    public DeliveryResult? LastResult(NotifyService s) { lock (_gate) return _last.TryGetValue(s, out var r) ? r : null; }

    public async Task<IReadOnlyList<DeliveryResult>> BroadcastAsync(
        AlertMessage message, NotificationSettings settings,
        IReadOnlySet<NotifyService>? chosen = null, bool ignoreEnabled = false)
    {
        // ToArray starts every service's task before any is awaited, and WhenAll keeps the results
        // in Services order.
        var work = Services.Select(s =>
            OneAsync(s, message, settings, chosen, ignoreEnabled)).ToArray();
        return await Task.WhenAll(work).ConfigureAwait(false);
    }

    async Task<DeliveryResult> OneAsync(NotifyService s, AlertMessage m,
        NotificationSettings settings, IReadOnlySet<NotifyService>? chosen, bool ignoreEnabled)
    {
        try
        {
            // The reason recorded is the first gate that fails. The rate check comes last, so a
            // service that is off or not set up uses no slot in the window.
            if (chosen != null && !chosen.Contains(s)) return Skip(s, "not chosen for this alert");
            if (!ignoreEnabled && !settings.IsEnabled(s)) return Skip(s, "off");
            if (!settings.IsConfigured(s)) return Skip(s, "not set up");
            if (!_senders.TryGetValue(s, out var sender)) return Skip(s, "not available");
            // A slot is used as soon as the check passes, even if the send then fails.
            if (!RateAllow(s)) return Skip(s, "rate limited");
            await Task.Yield();          // one silent service must not delay the next
            return Record(await SendWithRetryAsync(sender, m, settings).ConfigureAwait(false));
        }
        catch (Exception ex) { return Record(new DeliveryResult(s, DeliveryOutcome.Failed, ex.GetType().Name, _clock())); }
    }

    DeliveryResult Skip(NotifyService s, string why) =>
        new DeliveryResult(s, DeliveryOutcome.Skipped, why, _clock());

    // The timeout lives here rather than in every sender: same limit, same
    // retry, same bookkeeping, one place.
    async Task<DeliveryResult> SendWithRetryAsync(IAlertSender sender, AlertMessage m,
        NotificationSettings settings)
    {
        SendAttempt last = SendAttempt.Temporary("not tried");
        for (var attempt = 1; attempt <= _maxAttempts; attempt++)
        {
            using (var cts = new CancellationTokenSource(_timeout))
            {
                try { last = await sender.SendAsync(m, settings, cts.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) { last = SendAttempt.Temporary("timed out"); }
                catch (HttpRequestException) { last = SendAttempt.Temporary("could not connect"); }
                catch (Exception ex) { last = SendAttempt.Temporary(ex.GetType().Name); }
                if (last.Ok) return new DeliveryResult(sender.Service, DeliveryOutcome.Sent, "sent", _clock());
                if (!last.Retryable || attempt == _maxAttempts) break;
                // Example with the default floor of 5s and cap of 15s: a RetryAfter of 2s is
                // raised to 5s; no RetryAfter waits 5s; 30s is over the cap, so retrying stops and
                // the last failure is reported.
                var wait = last.RetryAfter ?? _retryFloor;
                if (wait < _retryFloor) wait = _retryFloor;
                if (wait > _retryCap) break;      // not worth stalling every later alert
                // The wait is not cancellable, and any exception from it is swallowed, so the next
                // attempt still runs.
                try { await _delay(wait, CancellationToken.None).ConfigureAwait(false); }
                catch { }
            }
        }
        return new DeliveryResult(sender.Service, DeliveryOutcome.Failed, last.Detail, _clock());
    }

    /// <summary>
    /// The entry is written under the same lock that LastResult reads under. Skipped and failed
    /// results also replace the previous entry.
    /// </summary>
    DeliveryResult Record(DeliveryResult r) { lock (_gate) _last[r.Service] = r; return r; }

    bool RateAllow(NotifyService s)
    {
        var now = _clock();
        lock (_gate)
        {
            // The queue holds the send times inside the window. Entries at least one window old
            // are dropped, and a refused call adds nothing. With the defaults, a 21st send within
            // a minute is refused until the oldest entry ages out.
            if (!_recent.TryGetValue(s, out var q)) _recent[s] = q = new Queue<DateTime>();
            while (q.Count > 0 && now - q.Peek() >= _rateWindow) q.Dequeue();
            if (q.Count >= _rateMax) return false;
            q.Enqueue(now);
            return true;
        }
    }
}
