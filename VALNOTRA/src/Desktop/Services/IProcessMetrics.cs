namespace VALNOTRA.Desktop.Services;

/// <summary>
/// Source of resource metrics for a client process — injected so the strip's throttled
/// sampling is testable with a fake.
/// </summary>
public interface IProcessMetrics
{
    /// <summary>Sample resource usage for <paramref name="pid"/>, or <c>null</c> when the
    /// process is gone / unreadable.</summary>
    ProcessSample? Sample(int pid);
}
