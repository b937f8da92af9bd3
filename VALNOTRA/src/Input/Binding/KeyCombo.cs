namespace VALNOTRA.Input.Binding;

/// <summary>
/// A hotkey: modifiers plus one key, written "ctrl+shift+l", "alt+f5", "shift+`", "numlock". Parsing ignores
/// case and modifier order; <see cref="ToString"/> gives the one normalized form (ctrl, alt, shift, win, key).
/// </summary>
public readonly struct KeyCombo
{
    private KeyCombo(KeyModifiers modifiers, string key, int virtualKey)
    {
        Modifiers = modifiers;
        Key = key;
        VirtualKey = virtualKey;
    }

    public KeyModifiers Modifiers { get; }
    /// <summary>The key's normalized name; empty for a modifiers-only combo.</summary>
    public string Key { get; }
    /// <summary>The Windows virtual-key code of <see cref="Key"/>; 0 when there is none.</summary>
    public int VirtualKey { get; }
    /// <summary>A combo that can be bound: it names a key.</summary>
    public bool IsValid => VirtualKey > 0;

    /// <summary>False for empty text, an empty part, an unknown name, a repeated modifier or a second key.</summary>
    public static bool TryParse(string? text, out KeyCombo combo)
    {
        combo = default;
        if (string.IsNullOrWhiteSpace(text)) return false;
        var mods = KeyModifiers.None;
        string key = "";
        int vk = 0;
        foreach (var raw in text.Trim().ToLowerInvariant().Split('+'))
        {
            var part = raw.Trim();
            if (part.Length == 0) return false;
            if (ModifierNames.TryGetValue(part, out var m))
            {
                if ((mods & m) != 0) return false;
                mods |= m;
            }
            else if (key.Length == 0 && TryKey(part, out key, out vk)) { }
            else return false;
        }
        combo = new KeyCombo(mods, key, vk);
        return true;
    }

    public override string ToString()
    {
        var parts = new List<string>();
        if (Modifiers.HasFlag(KeyModifiers.Ctrl)) parts.Add("ctrl");
        if (Modifiers.HasFlag(KeyModifiers.Alt)) parts.Add("alt");
        if (Modifiers.HasFlag(KeyModifiers.Shift)) parts.Add("shift");
        if (Modifiers.HasFlag(KeyModifiers.Win)) parts.Add("win");
        if (!string.IsNullOrEmpty(Key)) parts.Add(Key);
        return string.Join("+", parts);
    }

    private static readonly Dictionary<string, KeyModifiers> ModifierNames = new(StringComparer.Ordinal)
    {
        ["ctrl"] = KeyModifiers.Ctrl, ["control"] = KeyModifiers.Ctrl, ["alt"] = KeyModifiers.Alt,
        ["shift"] = KeyModifiers.Shift, ["win"] = KeyModifiers.Win,
    };

    /// <summary>Named keys other than letters, digits and F1-F24; aliases map to their first name.</summary>
    private static readonly Dictionary<string, (string Name, int Vk)> KeyNames = new(StringComparer.Ordinal)
    {
        ["space"] = ("space", 0x20), ["enter"] = ("enter", 0x0D), ["return"] = ("enter", 0x0D), ["tab"] = ("tab", 0x09),
        ["esc"] = ("esc", 0x1B), ["escape"] = ("esc", 0x1B), ["backspace"] = ("backspace", 0x08),
        ["insert"] = ("insert", 0x2D), ["delete"] = ("delete", 0x2E), ["home"] = ("home", 0x24), ["end"] = ("end", 0x23),
        ["pageup"] = ("pageup", 0x21), ["pagedown"] = ("pagedown", 0x22),
        ["left"] = ("left", 0x25), ["up"] = ("up", 0x26), ["right"] = ("right", 0x27), ["down"] = ("down", 0x28),
        ["numlock"] = ("numlock", 0x90), ["scrolllock"] = ("scrolllock", 0x91), ["capslock"] = ("capslock", 0x14),
        ["pause"] = ("pause", 0x13),
        ["`"] = ("`", 0xC0), ["-"] = ("-", 0xBD), ["="] = ("=", 0xBB), ["["] = ("[", 0xDB), ["]"] = ("]", 0xDD),
        ["\\"] = ("\\", 0xDC), [";"] = (";", 0xBA), ["'"] = ("'", 0xDE), [","] = (",", 0xBC), ["."] = (".", 0xBE),
        ["/"] = ("/", 0xBF),
    };

    private static bool TryKey(string part, out string name, out int vk)
    {
        name = part;
        vk = 0;
        if (part.Length == 1 && part[0] is >= 'a' and <= 'z') vk = char.ToUpperInvariant(part[0]);
        else if (part.Length == 1 && part[0] is >= '0' and <= '9') vk = part[0];
        else if (part.Length > 1 && part[0] == 'f' && int.TryParse(part.AsSpan(1), out var f) && f is >= 1 and <= 24 && part[1] != '0')
            vk = 0x70 + f - 1;
        else if (part.StartsWith("numpad", StringComparison.Ordinal) && part.Length == 7 && char.IsAsciiDigit(part[6]))
            vk = 0x60 + (part[6] - '0');
        else if (KeyNames.TryGetValue(part, out var k)) (name, vk) = k;
        return vk > 0;
    }
}
