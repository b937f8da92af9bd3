namespace VALNOTRA.MultiBox.Input;

/// Modifier keys held with a sent key.
[Flags]
public enum KeyModifiers
{
    /// <summary>
    /// Shift and Ctrl bits are swapped relative to Input.Binding, so convert flag by flag, never by
    /// cast.
    /// </summary>
    None = 0,
    Shift = 1,
    Ctrl = 2,
    Alt = 4,
    Win = 8,
}
