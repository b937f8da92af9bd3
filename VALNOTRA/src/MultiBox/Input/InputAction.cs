namespace VALNOTRA.MultiBox.Input;

/// <summary>
/// Neutral vocabulary the virtual-input transport speaks. Pure data — no
/// HWND, no P/Invoke, no transport coupling. Modifier flags live separately
/// on <see cref="KeyEvent.Modifiers"/> and must NOT also be present in
/// <see cref="KeyEvent.Key"/>.
/// </summary>
public enum InputAction
{
    /// <summary>Press the key and hold it.</summary>
    Down,
    /// <summary>Release a previously-pressed key.</summary>
    Up,
    /// <summary>One-shot Down + Up convenience.</summary>
    Press
}
