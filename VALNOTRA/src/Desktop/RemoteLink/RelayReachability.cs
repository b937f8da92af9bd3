using System.Net.Http;

namespace VALNOTRA.Desktop.RemoteLink;

/// <summary>Probes the configured relay's HTTP /health endpoint and tracks whether it answered healthy.</summary>
public sealed class RelayReachability : IDisposable
{
    /// <summary>
    /// One client shared by all probes; each request is capped at 5 s.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(5) };

    private readonly Func<string> _relayUrl;
    private readonly Func<Uri, CancellationToken, Task<bool>> _probe;
    private CancellationTokenSource? _cts;

    public RelayReachability(Func<string> relayUrl, Func<Uri, CancellationToken, Task<bool>>? probe = null)
    {
        _relayUrl = relayUrl;
        _probe = probe ?? HttpProbe;
    }

    /// <summary>The last probe's outcome; false until the first probe succeeds, and false after an unconfigured probe.</summary>
    public bool Reachable { get; private set; }

    /// <summary>Raised on the probe thread only when <see cref="Reachable"/> actually changed, so the caller re-renders once rather than on every poll.</summary>
    public event Action? Changed;

    /// <summary>Poll cadence ladder: failures climb from 15 s up to 300 s, a healthy relay is polled every 300 s and an unconfigured one every 30 s. Pure function over injected inputs so the ladder is testable without a clock.</summary>
    public static int NextDelaySeconds(bool configured, bool ok, int failures)
    {
        if (!configured) return 30;
        // Example: failures 1→15, 2→30, 3→60, 4→120, 5→240, 6 or more→480 capped to 300. Failures
        // of 0 with ok false counts as 1.
        return ok ? 300 : Math.Min(300, 15 << Math.Min(Math.Max(failures, 1) - 1, 5));
    }

    /// <summary>Derive the HTTP origin's /health from the configured (typically ws/wss) relay URL. Null when the URL does not parse to an absolute http(s)/ws(s) URI.</summary>
    public static Uri? HealthUri(string? relay)
    {
        // Null, blank or relative input counts as unconfigured.
        if (string.IsNullOrWhiteSpace(relay) || !Uri.TryCreate(relay.Trim(), UriKind.Absolute, out var u)) return null;
        // A ws scheme maps to its HTTP counterpart.
        var scheme = u.Scheme switch
        {
            "ws" => "http",
            "wss" => "https",
            "http" or "https" => u.Scheme,
            _ => "",
        };
        if (scheme.Length == 0) return null;
        // Path replaced rather than appended: a configured ws path is whatever the server happens to accept today.
        return new UriBuilder(u) { Scheme = scheme, Port = u.IsDefaultPort ? -1 : u.Port, Path = "/health", Query = "" }.Uri;
    }

    /// <summary>One probe; updates <see cref="Reachable"/> and raises <see cref="Changed"/> only on a real transition. Returns whether a relay was configured at all and whether it answered healthy.</summary>
    public async Task<(bool Configured, bool Ok)> ProbeOnceAsync(CancellationToken ct)
    {
        var u = HealthUri(_relayUrl());
        var ok = false;
        if (u is not null)
        {
            // Cancellation of ct is rethrown so Start's loop can stop; any other probe failure counts as
            // unreachable.
            try { ok = await _probe(u, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch { ok = false; }
        }
        if (ok != Reachable) { Reachable = ok; Changed?.Invoke(); }
        return (u is not null, ok);
    }

    public void Start(Func<int, CancellationToken, Task>? delay = null)
    {
        // A second Start while running is a no-op; after Dispose clears the field, Start can run
        // again.
        if (_cts is not null) return;
        // The loop uses the local cts, so Dispose nulling the field does not change the token the
        // loop watches.
        var cts = _cts = new CancellationTokenSource();
        var wait = delay ?? ((s, t) => Task.Delay(TimeSpan.FromSeconds(s), t));
        _ = Task.Run(async () =>
        {
            var failures = 0;
            try
            {
                while (!cts.IsCancellationRequested)
                {
                    var (configured, ok) = await ProbeOnceAsync(cts.Token).ConfigureAwait(false);
                    // Success or an unconfigured relay resets failures, so the next failure ladder
                    // starts again at 15 s.
                    failures = ok || !configured ? 0 : failures + 1;
                    await wait(NextDelaySeconds(configured, ok, failures), cts.Token).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) { } // Dispose during a probe/wait: end quietly.
        });
    }

    public void Dispose()
    {
        _cts?.Cancel();
        _cts = null;
    }

    private static async Task<bool> HttpProbe(Uri u, CancellationToken ct)
    {
        using var r = await Http.GetAsync(u, ct).ConfigureAwait(false);
        // Any 2xx status counts as healthy; the body is not read.
        return r.IsSuccessStatusCode;
    }
}
