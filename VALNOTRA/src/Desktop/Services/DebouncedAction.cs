/*
 * Merges bursts of Schedule calls into one run of the action after the delay passes with no
 * further call. Flush runs it early, Cancel drops it, and Dispose stops the timer for good. State
 * changes hold a lock, but the action runs outside it on a timer thread or the caller's thread.
 */
using System;
using System.Threading;

namespace VALNOTRA.Desktop.Services;

public sealed class DebouncedAction : IDisposable
{
    private readonly Action _action;
    private readonly TimeSpan _delay;
    private readonly Action<Exception>? _onError;
    private Timer? _timer;
    private bool _pending;
    private bool _disposed;
    private readonly object _gate = new();

    public DebouncedAction(Action action, TimeSpan delay, Action<Exception>? onError = null)
    {
        _action = action ?? throw new ArgumentNullException(nameof(action));
        if (delay < TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(delay));
        _delay = delay;
        _onError = onError;
    }

    public bool IsPending { get { lock (_gate) { return _pending; } } }

    public void Schedule()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _pending = true;
            // The timer is created once, stopped, and each Schedule restarts its one-shot
            // countdown: calls at 0 and 300 ms with a 500 ms delay give one run at about 800 ms.
            _timer ??= new Timer(_ => Flush(), null, Timeout.Infinite, Timeout.Infinite);
            _timer.Change(_delay, Timeout.InfiniteTimeSpan);
        }
    }

    /// <summary>Run the pending action now. Returns false when nothing was pending.</summary>
    public bool Flush()
    {
        lock (_gate)
        {
            if (!_pending) return false;
            // Clearing pending under the lock lets only one of a racing timer tick and manual
            // Flush run the action; a Schedule made during the run starts a new countdown.
            _pending = false;
            _timer?.Change(Timeout.Infinite, Timeout.Infinite);
        }
        try { _action(); }
        catch (Exception ex) { try { _onError?.Invoke(ex); } catch { } }
        return true;
    }

    public void Cancel()
    {
        lock (_gate)
        {
            _pending = false;
            _timer?.Change(Timeout.Infinite, Timeout.Infinite);
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            _pending = false;
            // A pending action is dropped, not run; call Flush first to keep it.
            _timer?.Dispose();
            _timer = null;
        }
    }
}
