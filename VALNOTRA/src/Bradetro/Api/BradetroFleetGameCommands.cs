namespace VALNOTRA.Bradetro.Api;

/// <summary>
/// The game commands a file (gameCommand step) or a fleet peer may ask a client to run. Anything else is
/// refused when the file loads and again on the receiving client.
/// </summary>
public static class BradetroFleetGameCommands
{
    public static IEnumerable<string> List { get; } = new[] { "hide_illusion on", "hide_illusion off" };

    /// <summary>The listed form of <paramref name="command"/> (case and runs of spaces ignored), or false.</summary>
    public static bool TryNormalize(string? command, out string normalized)
    {
        var words = (command ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        var joined = string.Join(' ', words);
        normalized = List.FirstOrDefault(c => string.Equals(c, joined, StringComparison.OrdinalIgnoreCase)) ?? "";
        return normalized.Length > 0;
    }
}
