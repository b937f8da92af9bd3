namespace VALNOTRA.Desktop.Services;

/// How risky a flag is to the running session.
public enum FlagHazard
{
    /// <summary>
    /// None is zero, so an unset hazard reads as harmless.
    /// </summary>
    None,
    DisconnectsSession,
    Risky,
}
