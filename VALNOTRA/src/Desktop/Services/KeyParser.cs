using System.Globalization;
using VALNOTRA.MultiBox.Config;

namespace VALNOTRA.Desktop.Services;

/// <summary>Reads a typed key name back to its Windows virtual-key code; the inverse of
/// KeyMapsViewModel.KeyName (letters, digits, F1-F24, Space/Enter/Tab/Esc, VK&lt;n&gt;, 0xNN).</summary>
public static class KeyParser
{
    public static int? TryParse(string? text)
    {
        var s = (text ?? "").Trim().ToUpperInvariant();
        if (s.Length == 1 && s[0] is >= 'A' and <= 'Z' or >= '0' and <= '9') return s[0];
        switch (s)
        {
            case "SPACE": return 0x20;
            case "ENTER": return 0x0D;
            case "TAB": return 0x09;
            case "ESC": return 0x1B;
        }
        if (s.Length > 1 && s[0] == 'F' && int.TryParse(s[1..], NumberStyles.None, CultureInfo.InvariantCulture, out var f) && f is >= 1 and <= 24)
            return 0x70 + f - 1;
        if (s.StartsWith("0X") && int.TryParse(s[2..], NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var hex))
            return hex is >= 1 and <= 0xFE ? hex : null;
        if (s.StartsWith("VK") && int.TryParse(s[2..], NumberStyles.None, CultureInfo.InvariantCulture, out var vk))
            return vk is >= 1 and <= 0xFE ? vk : null;
        return null;
    }
}

/// <summary>The key text the payload's PRESS takes for a step, as the router sends it; null for a key
/// the payload has no name for (only letters, digits and F keys are named).</summary>
public static class PressKeyFormatter
{
    public static string? ToPressKey(Keystroke k) =>
        k.Key is >= 0x30 and <= 0x39 or >= 0x41 and <= 0x5A or >= 0x70 and <= 0x87 ? SessionCommandRouter.KeyText(k) : null;
}
