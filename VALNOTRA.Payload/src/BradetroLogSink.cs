using System.Diagnostics;
using System.Text;

namespace VALNOTRA.Payload;
/// <summary>The byte sink under a <see cref="BradetroLogSink"/> writer.</summary>
/// <remarks>
/// Abstracting the file lets the writer's buffering,
/// ordering, drain and overflow behaviour be tested without disk.
/// </remarks>
public interface IBradetroLogFile : IDisposable
{
    /// <summary>Append UTF-8 text. May throw; the writer disposes and reopens and retries once.</summary>
    void Append(string text);
}

/// <summary>A one-shot append file: opens with sharing, appends one batch, closes. No handle is held between batches.</summary>
/// <remarks>
/// Every access opens with read, write and delete sharing, so an append is
/// never refused by whatever readers (tailing tools, editors) have the file
/// open.
/// </remarks>
public sealed class BradetroLogFileStream : IBradetroLogFile
{
    private readonly string _path;

    /// <param name="path">The log file.</param>
    public BradetroLogFileStream(string path) { _path = path; }

    /// <summary>Open with read+write+delete sharing, append the whole batch as ONE write, close.</summary>
    public void Append(string text)
    {
        // Encode before opening, so the file is held only for the write itself.
        byte[] bytes = Utf8.GetBytes(text);
        // A buffer size of 1 disables FileStream buffering, so the batch goes out as the single
        // Write below.
        using var fs = new FileStream(_path, FileMode.Append, FileAccess.Write,
            FileShare.Read | FileShare.Write | FileShare.Delete, bufferSize: 1,
            FileOptions.None);
        fs.Write(bytes, 0, bytes.Length);
    }

    /// <summary>Nothing is held between batches; see <see cref="IBradetroLogFile"/>.</summary>
    public void Dispose() { }

    /// <remarks>
    /// UTF-8 without a byte-order mark, so appended batches never carry a
    /// BOM into the middle of the file.
    /// </remarks>
    private static readonly System.Text.UTF8Encoding Utf8 = new(false);
}

/// <summary>The out-of-proc writer's line queue: serialized producers, one background writer that owns the file, and a loss record.</summary>
/// <remarks>
/// No file handle here stays open across drains, so no stall in the disk layer can
/// outlive a batch. The cost is one open and close per batch rather than none;
/// against a game logging a few lines a second it costs nothing. <see cref="Flush"/>
/// is the drain point the shutdown path waits on so a clean quit does not lose the
/// buffer's tail. Headless-testable: it sees only <see cref="IBradetroLogFile"/>, never disk.
/// <para/>
/// <b>Buffering is what makes this cheap for producers.</b> Producers take the
/// lock, push one entry, wake the writer for critical lines, and return; they
/// do no I/O at all. A single background thread owns the file and flushes at
/// least every <see cref="FlushIntervalMs"/>, which is also what bounds the tail
/// lost to a hard crash.
/// <para/>
/// <b>Drops are counted rather than silent.</b> When the pending list reaches
/// <see cref="Capacity"/>, non-critical entries are dropped oldest-first
/// (critical lines are always kept), and every dropped line bumps a counter
/// that is reported the next time the file is written.
/// </remarks>
public sealed class BradetroLogSink : IDisposable
{
    private readonly Func<IBradetroLogFile> _open;
    private readonly Func<string> _stamp;
    private readonly object _gate = new();

    // Swapped under the lock and drained outside it. Producers always land on
    // _queue; the writer swaps it with _spare before draining.
    private List<Entry> _queue = new();
    /// <summary>
    /// _spare is the list cleared by the previous drain. Swapping the two lists means steady state
    /// allocates none.
    /// </summary>
    private List<Entry> _spare = new();
    /// <summary>
    /// True while one drain writes outside the lock. It keeps the writer thread and a
    /// calling-thread Flush from draining at once, and tells Flush that work is still in progress.
    /// </summary>
    private bool _busy;
    private Thread _thread;
    private bool _stop, _wake;
    private long _dropped, _enqueued, _written;
    private IBradetroLogFile _file;

    // Gate cost on the calling thread, accumulated between TakeStats calls.
    // _droppedReported counts drops already written as an in-file "dropped N"
    // line; _dropped holds the unreported remainder.
    private long _statCalls, _statTicks, _statMaxTicks, _droppedReported;

    /// <summary>Configured capacity: pending-line count at which non-critical lines are dropped.</summary>
    public int Capacity { get; }

    /// <summary>Background writer cadence in ms (the tail a hard crash can lose).</summary>
    public int FlushIntervalMs { get; }

    /// <summary>
    /// Overridable wait (tests only); defaults to <c>Monitor.Wait</c> on the gate.
    /// </summary>
    internal Func<object, int, bool> TickWait { get; set; } = Monitor.Wait;

    /// <summary>Total lines dropped for capacity since creation (the loss record).</summary>
    public long TotalDropped { get { lock (_gate) return _dropped + _droppedReported; } }

    /// <summary>Managed id of the lazily-created writer thread; 0 before the first enqueue.</summary>
    public int WriterThreadId { get; private set; }

    /// <param name="open">Opens the file. Called on the writer thread and again after any write failure.</param>
    /// <param name="capacity">Pending-line bound; 16 384 is ~1-2 MB of queued text at worst.</param>
    /// <param name="flushIntervalMs">Tail-loss bound on a hard crash.</param>
    /// <param name="stamp">Prefix provider for the in-file "dropped" notice; defaults to "[yyyy-MM-dd HH:mm:ss.fff]".</param>
    public BradetroLogSink(Func<IBradetroLogFile> open, int capacity = 16384,
        int flushIntervalMs = 100, Func<string> stamp = null)
    {
        _open = open ?? throw new ArgumentNullException(nameof(open));
        // Capacity is at least 16. The interval is clamped to 5..250 ms, so 1000 becomes 250.
        Capacity = Math.Max(16, capacity);
        FlushIntervalMs = Math.Clamp(flushIntervalMs, 5, 250);
        _stamp = stamp;
    }

    /// <summary>
    /// True for the lines that must survive every kind of trouble: errors,
    /// exceptions, failures, gaps and "====" banners.
    /// </summary>
    public static bool IsCritical(string message)
    {
        if (string.IsNullOrEmpty(message)) return false;
        // Ordinal and case-sensitive. "Load FAILED" and "save failed" are critical, but a message
        // starting with "failed" or containing only "Failed" is not.
        return message.Contains("ERROR", StringComparison.Ordinal)
            || message.Contains("Exception", StringComparison.Ordinal)
            || message.Contains("EXCEPTION", StringComparison.Ordinal)
            || message.Contains("FAILED", StringComparison.Ordinal)
            || message.Contains("[gap]", StringComparison.Ordinal)
            || message.Contains(" failed", StringComparison.Ordinal)
            || message.Contains("====", StringComparison.Ordinal);
    }

    /// <summary>Queue one ready-to-write line. Never blocks longer than a list push.</summary>
    public void Enqueue(string line, bool critical)
    {
        long t0 = Stopwatch.GetTimestamp();
        try
        {
            lock (_gate)
            {
                // Make room before adding, so the new line is never the one dropped. If every
                // pending line is critical, nothing drops and the list grows past Capacity.
                if (_queue.Count >= Capacity) Compact();
                _queue.Add(new Entry(line, critical));
                _enqueued++;
                // Created lazily under the lock, so exactly one writer thread is ever started.
                if (_thread == null)
                {
                    _thread = new Thread(Run) { IsBackground = true, Name = "bradetro-log-writer" };
                    WriterThreadId = _thread.ManagedThreadId;
                    _thread.Start();
                }
                // Only critical lines wake the writer at once. Others wait for the next tick.
                if (critical) { _wake = true; Monitor.PulseAll(_gate); }
            }
        }
        catch { /* a log call must never throw into the caller */ }

        // Timed outside the lock, so the figure includes time spent waiting for it.
        long dt = Stopwatch.GetTimestamp() - t0;
        Interlocked.Increment(ref _statCalls);
        Interlocked.Add(ref _statTicks, dt);
        long prev;
        // Lock-free max: retry until the stored value is at least dt.
        do { prev = Interlocked.Read(ref _statMaxTicks); if (dt <= prev) break; }
        while (Interlocked.CompareExchange(ref _statMaxTicks, dt, prev) != prev);
    }

    /// <summary>
    /// Make room at the cap: drop up to a quarter of the capacity in
    /// non-critical entries, oldest first (oldest spam is the cheapest thing
    /// to lose). Critical entries are always kept. Caller holds the lock.
    /// </summary>
    private void Compact()
    {
        // The default 16384 drops up to 4096 non-critical lines per compaction; the minimum
        // capacity of 16 drops up to 4.
        int target = Math.Max(1, Capacity / 4);
        var kept = new List<Entry>(_queue.Count);
        int spamDropped = 0;
        foreach (var e in _queue)
        {
            if (!e.Critical && spamDropped < target) { spamDropped++; continue; }
            kept.Add(e);
        }
        _queue = kept;
        // Counted here and written later as one "dropped N line(s)" line.
        _dropped += spamDropped;
    }

    /// <summary>
    /// One-shot summary of gate cost since the last call, in milliseconds,
    /// resetting the accumulators.
    /// </summary>
    public (long Calls, double TotalMs, double MaxMs) TakeStats()
    {
        // Three separate exchanges, so a concurrent Enqueue may land its call in one snapshot and
        // its ticks in the next.
        long calls = Interlocked.Exchange(ref _statCalls, 0);
        long ticks = Interlocked.Exchange(ref _statTicks, 0);
        long max = Interlocked.Exchange(ref _statMaxTicks, 0);
        // Converts ticks to ms; a 10 MHz Stopwatch gives 0.0001 ms per tick.
        double per = 1000.0 / Stopwatch.Frequency;
        return (calls, ticks * per, max * per);
    }

    /// <summary>
    /// Drain the pending list and write it, up to <paramref name="timeoutMs"/>.
    /// The shutdown path calls this so a clean quit loses nothing; the periodic
    /// flush rides the background thread instead so ordinary producers stay free.
    /// Without a live writer thread the drain runs on the calling thread.
    /// </summary>
    /// <returns>True if the pending list was written out before the timeout.</returns>
    public bool Flush(int timeoutMs)
    {
        long deadline = Environment.TickCount64 + Math.Max(0, timeoutMs);
        lock (_gate)
        {
            _wake = true;
            Monitor.PulseAll(_gate);
            // An unreported drop count is also work: the "dropped" line must be written before
            // Flush reports done.
            while (_queue.Count > 0 || _busy || _dropped > 0)
            {
                if (_thread == null || !_thread.IsAlive)
                {
                    // No writer to wait for: drain here.
                    Monitor.Exit(_gate);
                    // The gate was released because DrainOnce takes it itself and writes outside
                    // it. Re-entering keeps the enclosing lock balanced. Only one pass runs, and
                    // its result is returned without a recheck.
                    try { DrainOnce(); }
                    finally { Monitor.Enter(_gate); }
                    return _queue.Count == 0;
                }
                long remaining = deadline - Environment.TickCount64;
                if (remaining <= 0) return false;
                // Waits in slices of at most 20 ms, so the deadline is checked even if no pulse
                // arrives.
                Monitor.Wait(_gate, (int)Math.Min(remaining, 20));
            }
            return true;
        }
    }

    private void Run()
    {
        while (true)
        {
            lock (_gate)
            {
                // A wake or stop set earlier is seen here under the lock, so it is not missed
                // while the writer is between drains.
                if (!_wake && !_stop) TickWait(_gate, FlushIntervalMs);
                _wake = false;
                // Stop exits only on an empty queue, so lines queued before Dispose still get
                // drained.
                if (_stop && _queue.Count == 0) break;
            }
            DrainOnce();
        }
    }

    private void DrainOnce()
    {
        List<Entry> batch;
        long dropped;
        lock (_gate)
        {
            // Another drain is writing; the pending lines are left to it.
            if (_busy) return;
            // Nothing to write, but pulse anyway so a waiting Flush rechecks and returns.
            if (_queue.Count == 0 && _dropped == 0) { Monitor.PulseAll(_gate); return; }
            batch = _queue; _queue = _spare; _queue.Clear(); _spare = batch;    // swap, allocate once at steady state
            // Drops move to "reported" before the write, so TotalDropped stays the same across the
            // drain whether or not the write succeeds.
            dropped = _dropped; _droppedReported += _dropped; _dropped = 0; _busy = true;
        }

        try
        {
            // Reserves about 96 chars per line, so 100 lines reserve 9664.
            var sb = new StringBuilder(batch.Count * 96 + 64);
            if (dropped > 0)
            {
                string stamp = _stamp != null ? _stamp() :
                    $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}]";
                // The drop notice goes ahead of the batch, just before the lines that follow the
                // loss.
                sb.Append(stamp).Append(" [log] dropped ").Append(dropped)
                  .Append(" line(s)").AppendLine();
            }
            foreach (var e in batch) sb.AppendLine(e.Line);
            Write(sb.ToString());
            _written += batch.Count;
        }
        catch { /* already off the game thread; swallow rather than kill the writer */ }
        finally
        {
            // This list is now _spare. Clearing it releases its strings before producers reuse it.
            batch.Clear();
            lock (_gate) { _busy = false; Monitor.PulseAll(_gate); }
        }
    }

    /// <summary>Write via the writer's one-shot sink; one retry, and nothing held on failure.</summary>
    private void Write(string text)
    {
        // Two attempts. If both fail, the batch is discarded, because the writer must neither
        // block nor throw.
        for (int attempt = 0; attempt < 2; attempt++)
        {
            try
            {
                _file ??= _open();
                _file.Append(text);
                return;
            }
            catch
            {
                // Lost handle: drop it and reopen on the next attempt. A log
                // file must never be what kills the thread that keeps
                // logging; and must not hang a quit, which flushes through
                // here too.
                try { _file?.Dispose(); } catch { }
                _file = null;
            }
        }
    }

    /// <summary>Best-effort final drain and thread stop. Tests use <see cref="Flush"/> + this.</summary>
    public void Dispose()
    {
        // Drain first with a bounded wait, then stop the writer, whose loop exits once the queue
        // is empty.
        Flush(2000);
        lock (_gate) { _stop = true; Monitor.PulseAll(_gate); }
        try { _thread?.Join(500); } catch { }     // bounded wait; never block exit
        try { _file?.Dispose(); } catch { }
        _file = null;
    }

    private readonly struct Entry
    {
        public readonly string Line;
        public readonly bool Critical;
        public Entry(string line, bool critical) { Line = line; Critical = critical; }
    }
}
