namespace VALNOTRA.Input.Binding;

/// Modifier keys held with a bound key.
[Flags]
public enum KeyModifiers
{
    /// <summary>
    /// Bit values differ from the MultiBox KeyModifiers: Ctrl|Alt is 3 here and 6 there.
    /// </summary>
    None = 0,
    Ctrl = 1,
    Alt = 2,
    Shift = 4,
    Win = 8,
}
