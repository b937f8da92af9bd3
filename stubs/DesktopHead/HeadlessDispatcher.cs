// Stand-in for the WinUI UI thread and its dispatcher (the Windows head's DispatcherQueue): one
// thread runs posted work in order; MAUI's dispatcher, MainThread and bound-value updates go
// through it. Run() makes the calling thread that UI thread until Quit().
using System.Collections.Concurrent;
using Microsoft.Maui.Dispatching;

namespace VALNOTRA.Desktop.Head;

public sealed class HeadlessDispatcher : IDispatcher, IDispatcherProvider
{
    private readonly BlockingCollection<Action> _queue = new();
    private Thread? _ui;

    /// <summary>Sets a dispatcher for MAUI whose UI thread is a new background thread.</summary>
    public static HeadlessDispatcher StartOnOwnThread()
    {
        var d = new HeadlessDispatcher();
        DispatcherProvider.SetCurrent(d);
        var ready = new ManualResetEventSlim();
        new Thread(() => { d._ui = Thread.CurrentThread; ready.Set(); d.Loop(); }) { IsBackground = true, Name = "ui" }.Start();
        ready.Wait();
        return d;
    }

    /// <summary>Sets a dispatcher for MAUI whose UI thread is the caller; call <see cref="Run"/> next.</summary>
    public static HeadlessDispatcher ForThisThread()
    {
        var d = new HeadlessDispatcher { _ui = Thread.CurrentThread };
        DispatcherProvider.SetCurrent(d);
        return d;
    }

    /// <summary>Runs posted work on this thread until <see cref="Quit"/>.</summary>
    public void Run() => Loop();

    public void Quit() => _queue.CompleteAdding();

    private void Loop()
    {
        SynchronizationContext.SetSynchronizationContext(new Context(this));
        foreach (var action in _queue.GetConsumingEnumerable())
        {
            try { action(); }
            catch (Exception e) { Console.Error.WriteLine("[ui] " + e); }
        }
    }

    /// <summary>Runs <paramref name="work"/> on the UI thread and waits for its result.</summary>
    public T Invoke<T>(Func<T> work)
    {
        if (!IsDispatchRequired) return work();
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        Dispatch(() => { try { done.SetResult(work()); } catch (Exception e) { done.SetException(e); } });
        return done.Task.GetAwaiter().GetResult();
    }

    public bool IsDispatchRequired => Thread.CurrentThread != _ui;

    public bool Dispatch(Action action)
    {
        if (_queue.IsAddingCompleted) return false;
        try { _queue.Add(action); return true; } catch (InvalidOperationException) { return false; }
    }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        _ = Task.Delay(delay).ContinueWith(_ => Dispatch(action), TaskScheduler.Default);
        return true;
    }

    public IDispatcherTimer CreateTimer() => new Timer(this);

    public IDispatcher? GetForCurrentThread() => this;

    private sealed class Context(HeadlessDispatcher d) : SynchronizationContext
    {
        public override void Post(SendOrPostCallback cb, object? state) => d.Dispatch(() => cb(state));
        public override void Send(SendOrPostCallback cb, object? state) => d.Invoke(() => { cb(state); return 0; });
        public override SynchronizationContext CreateCopy() => this;
    }

    private sealed class Timer(HeadlessDispatcher d) : IDispatcherTimer
    {
        private System.Threading.Timer? _timer;
        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning => _timer != null;
        public event EventHandler? Tick;

        public void Start()
        {
            Stop();
            var period = IsRepeating ? Interval : Timeout.InfiniteTimeSpan;
            _timer = new System.Threading.Timer(_ => d.Dispatch(() =>
            {
                if (!IsRepeating) Stop();
                Tick?.Invoke(this, EventArgs.Empty);
            }), null, Interval, period);
        }

        public void Stop()
        {
            _timer?.Dispose();
            _timer = null;
        }
    }
}
