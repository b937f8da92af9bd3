namespace VALNOTRA.Desktop.RemoteLink;

/// <summary>The navigation footer's link chip: ready, local-only, or not ready.</summary>
public enum LinkChipState
{
    /// <summary>
    /// The chip always shows exactly one of these three values.
    /// </summary>
    Ready,
    LocalOnly,
    NotReady,
}
