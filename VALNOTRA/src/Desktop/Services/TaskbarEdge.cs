namespace VALNOTRA.Desktop.Services;

/// The screen edge the taskbar occupies.
public enum TaskbarEdge
{
    /// <summary>
    /// Bottom is zero, so an unset edge reads as Bottom.
    /// </summary>
    Bottom,
    Top,
    Left,
    Right,
}
