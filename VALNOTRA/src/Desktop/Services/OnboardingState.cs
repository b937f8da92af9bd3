namespace VALNOTRA.Desktop.Services;

/// <summary>
/// The guided first-run wizard's persisted record (onboarding.json): its
/// schema version, the recorded outcome and when it was written.
/// </summary>
public sealed class OnboardingState
{
    /// <summary>
    /// Stays 0 when the file omits it, which fails the current-version check.
    /// </summary>
    public int Version { get; set; }
    public OnboardingOutcome Outcome { get; set; }
    public DateTime RecordedUtc { get; set; }
}
