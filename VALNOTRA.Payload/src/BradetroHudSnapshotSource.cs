using System.Threading;

namespace VALNOTRA.Payload;

/// <summary>A bounded last-good source for an expensive HUD projection.</summary>
/// <remarks>
/// HUD and SHUD panels can render the same projection. Normal draw code
/// therefore reads this cache without joining the sampling to the panel
/// frame. Background work is coalesced to one in-flight request, and a
/// faulting builder leaves the previous good snapshot visible rather than
/// turning into a recurring render exception.
/// <para/>
/// <see cref="Invalidate"/> is an authority gate, not just a refresh hint: a
/// build scheduled in an older generation cannot mark its result fresh, so the
/// next read schedules a new build even if the old one finishes later.
/// </remarks>
public sealed class BradetroHudSnapshotSource<T> where T : class
{
    private readonly Func<T> _build;
    private readonly Func<long> _clockMs;
    private readonly Action<Action> _schedule;
    private T _latest;
    /// <summary>
    /// Half of MinValue keeps "now minus this" from overflowing while staying older than any
    /// MaxAgeMs, so the first Get schedules a build.
    /// </summary>
    private long _builtAtMs = long.MinValue / 2;
    private int _building;
    private int _generation;
    private long _builds;
    private long _faults;

    /// <summary>Maximum age before the next read schedules a refresh.</summary>
    public long MaxAgeMs { get; set; } = 500;

    /// <summary>Completed background builds.</summary>
    public long BuildCount => Interlocked.Read(ref _builds);
    /// <summary>Builds that threw; the last good snapshot stays in place.</summary>
    public long FaultCount => Interlocked.Read(ref _faults);

    /// <summary>Creates the bounded cache.</summary>
    /// <remarks>
    /// The default scheduler uses the CLR threadpool; the host can provide
    /// an equivalent deterministic scheduler in tests or alternate loops.
    /// </remarks>
    public BradetroHudSnapshotSource(Func<T> build, Func<long> clockMs,
        Action<Action> schedule = null)
    {
        _build = build ?? throw new ArgumentNullException(nameof(build));
        _clockMs = clockMs ?? (() => Environment.TickCount64);
        _schedule = schedule ?? (a => ThreadPool.UnsafeQueueUserWorkItem(
            _ => a(), null));
    }

    /// <summary>Returns the last good snapshot and refreshes stale state.</summary>
    public T Get()
    {
        long now = _clockMs();
        if (now - Volatile.Read(ref _builtAtMs) >= MaxAgeMs) Schedule();
        // Never waits on the build. Returns null until the first non-null result lands, and the
        // previous value while a refresh runs.
        return Volatile.Read(ref _latest);
    }

    /// <summary>Marks the snapshot stale, also past any build already in flight.</summary>
    public void Invalidate()
    {
        Interlocked.Increment(ref _generation);
        Volatile.Write(ref _builtAtMs, long.MinValue / 2);
    }

    private void Schedule()
    {
        // Only one build is in flight. Reads during it return the old value without queueing more
        // work.
        if (Interlocked.CompareExchange(ref _building, 1, 0) != 0) return;
        // Age counts from the request, not from completion, so a slow build does not extend
        // freshness.
        long scheduledAt = _clockMs();
        int gen = Volatile.Read(ref _generation);
        // If the scheduler itself throws, the flag is released so a later Get can try again.
        try
        {
            _schedule(() =>
            {
                try
                {
                    T v = _build();
                    // A null return is the builder's explicit "no
                    // authority" signal and must not clear the last
                    // good snapshot.
                    if (v != null) Volatile.Write(ref _latest, v);
                    Interlocked.Increment(ref _builds);
                }
                catch { Interlocked.Increment(ref _faults); }
                finally
                {
                    // Also set after a fault or a null result, so a failing builder retries at
                    // most once per MaxAgeMs rather than every frame. It is skipped when
                    // Invalidate ran after scheduling.
                    if (Volatile.Read(ref _generation) == gen)
                        Volatile.Write(ref _builtAtMs, scheduledAt);
                    Interlocked.Exchange(ref _building, 0);
                }
            });
        }
        catch { Interlocked.Exchange(ref _building, 0); }
    }
}
