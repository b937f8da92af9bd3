using VALNOTRA.MultiBox.Input;

namespace VALNOTRA.MultiBox.Config;

/// <summary>A named keyboard map: its actions, each a sequence of keystrokes.</summary>
public sealed class KeyMap
{
    public KeyMap(string name) => Name = name;

    public string Name { get; set; }
    public List<KeyMapAction> Actions { get; } = new();

    /// <summary>The action with this name (case-insensitive), or null.</summary>
    public KeyMapAction? FindAction(string name) =>
        Actions.FirstOrDefault(a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase));
}

/// <summary>One action of a key map: the keystrokes it sends, in order (a key may repeat).</summary>
public sealed class KeyMapAction
{
    public KeyMapAction(string name) => Name = name;

    public string Name { get; set; }
    public List<Keystroke> Keystrokes { get; } = new();
}

/// <summary>One step of an action: a virtual-key code, the modifiers held with it, and how it is pressed.</summary>
public sealed record Keystroke(int Key, KeyModifiers Modifiers, InputAction Action);
