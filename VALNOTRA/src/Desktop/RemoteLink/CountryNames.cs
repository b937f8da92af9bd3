using System.Globalization;

namespace VALNOTRA.Desktop.RemoteLink;

/// <summary>Turn an ISO 3166 code into a country name in the given UI culture, falling back to the code itself rather than inventing one.</summary>
public static class CountryNames
{
    public static string Localize(string code, CultureInfo ui)
    {
        code = (code ?? "").Trim();
        // Anything not exactly two letters, including empty input, comes back as given without a
        // RegionInfo lookup.
        if (code.Length != 2) return code;
        code = code.ToUpperInvariant();
        var tag = ui is null || ui.Name.Length == 0 ? "en" : ui.Name;
        // Tries the UI culture first, then English. An unknown name throws ArgumentException and
        // falls through, ending at the bare code.
        foreach (var name in new[] { tag + "-" + code, "en-" + code })
        {
            try
            {
                var display = new RegionInfo(name).DisplayName;
                if (!string.IsNullOrWhiteSpace(display)) return display;
            }
            catch (ArgumentException)
            {
            }
        }
        return code;
    }
}
