using System.Text.Json.Serialization;

namespace VALNOTRA.Desktop.Services;

/// How onboarding ended; stored by name.
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum OnboardingOutcome
{
    /// <summary>
    /// Because it is stored by name, renaming a member breaks reading saved outcomes.
    /// </summary>
    Completed,
    Skipped,
    ExistingInstall,
}
