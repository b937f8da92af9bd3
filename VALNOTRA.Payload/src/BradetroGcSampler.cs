/*
 * Subscribes to the .NET runtime's GC events and turns them into one periodic log line. GC-start
 * reasons and sampled allocation ticks go into a static tally, and a timer drains that tally every
 * period into the log. Start allows a single live listener through a compare-exchange on
 * _instance. Stop disposes the timer and the listener, and also runs when this assembly's load
 * context unloads. Failures in callbacks and event handling are swallowed.
 */
using System;
using System.Diagnostics.Tracing;
using System.Globalization;
using System.Runtime.Loader;
using System.Threading;

namespace VALNOTRA.Payload;

/// <summary>
/// Listens to the runtime's GC events and logs, once per period, GC counts by reason
/// and the top sampled allocation types.
/// </summary>
internal sealed class BradetroGcSampler : EventListener
{
    private const string RuntimeSource = "Microsoft-Windows-DotNETRuntime";
    /// <summary>
    /// GC keyword of the runtime provider.
    /// </summary>
    private const EventKeywords GcKeyword = (EventKeywords)1;
    private const int GcStartId = 1;
    /// <summary>
    /// GCStart and GCAllocationTick event ids of the runtime provider.
    /// </summary>
    private const int GcAllocationTickId = 10;

    private static readonly BradetroGcAllocTally _tally = new();
    private static BradetroGcSampler? _instance;
    private static Timer? _timer;

    internal static BradetroGcAllocTally Tally => _tally;

    internal static bool Running => Volatile.Read(ref _instance) != null;

    internal static void Start(Action<string> log, int periodMs = 60000)
    {
        // Only the exact value "0" turns the sampler off.
        if (log == null || Environment.GetEnvironmentVariable("YS_GC_SAMPLER") == "0")
            return;
        if (Volatile.Read(ref _instance) != null)
            return;

        try
        {
            var sampler = new BradetroGcSampler();
            // If two Start calls race, the loser disposes the listener it just built and returns.
            if (Interlocked.CompareExchange(ref _instance, sampler, null) != null)
            {
                sampler.Dispose();
                return;
            }

            // First fires after periodMs, then every periodMs; with 60000 the drain covers 60
            // seconds and reports the top 8 types, and a null line means nothing is logged.
            _timer = new Timer(_ =>
            {
                try
                {
                    string? line = _tally.Drain(periodMs / 1000, 8);
                    if (line != null)
                        log(line);
                }
                catch
                {
                }
            }, null, periodMs, periodMs);

            try
            {
                var context = AssemblyLoadContext.GetLoadContext(typeof(BradetroGcSampler).Assembly);
                // Stops the timer and listener before the context unloads, so the callback does
                // not outlive this assembly.
                if (context != null)
                    context.Unloading += _ => Stop();
            }
            catch
            {
            }

            log("[gcalloc] sampler on: one line a minute with GC counts by reason and the top sampled allocation types (#1884; YS_GC_SAMPLER=0 = off)");
        }
        catch (Exception ex)
        {
            try { log("[gcalloc] sampler failed to start: " + ex.GetType().Name); }
            catch { }
        }
    }

    internal static void Stop()
    {
        // Exchange lets concurrent Stop calls each dispose an object at most once.
        try { Interlocked.Exchange(ref _timer, null)?.Dispose(); }
        catch { }
        try { Interlocked.Exchange(ref _instance, null)?.Dispose(); }
        catch { }
    }

    protected override void OnEventSourceCreated(EventSource source)
    {
        if (source?.Name == RuntimeSource)
            EnableEvents(source, EventLevel.Verbose, GcKeyword);
    }

    protected override void OnEventWritten(EventWrittenEventArgs e)
    {
        try
        {
            if (e.EventId == GcAllocationTickId)
            {
                // Falls back to the 32-bit AllocationAmount field when the 64-bit one is missing
                // or not positive.
                long amount = ToLong(Payload(e, "AllocationAmount64"));
                if (amount <= 0)
                    amount = ToLong(Payload(e, "AllocationAmount"));
                // AllocationKind 1 marks a large-object allocation.
                long kind = ToLong(Payload(e, "AllocationKind"));
                _tally.AddAllocation(Payload(e, "TypeName") as string, amount, kind == 1);
            }
            else if (e.EventId == GcStartId)
            {
                // Depth is the collected generation; Reason is the runtime's numeric trigger code.
                _tally.AddGc((int)ToLong(Payload(e, "Depth")), (int)ToLong(Payload(e, "Reason")));
            }
        }
        catch
        {
        }
    }

    private static object? Payload(EventWrittenEventArgs e, string name)
    {
        var names = e.PayloadNames;
        if (names == null || e.Payload == null)
            return null;
        // Looked up by name, so field order is irrelevant; a missing field yields null, which
        // ToLong turns into 0.
        int index = names.IndexOf(name);
        if (index < 0 || index >= e.Payload.Count)
            return null;
        return e.Payload[index];
    }

    private static long ToLong(object? v)
    {
        try
        {
            // Null or unconvertible values become 0 rather than throwing.
            return v == null ? 0 : Convert.ToInt64(v, CultureInfo.InvariantCulture);
        }
        catch
        {
            return 0;
        }
    }
}
