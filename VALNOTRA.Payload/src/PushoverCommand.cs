namespace VALNOTRA.Bradetro.Pushover;

public static class PushoverCommand
{
    private static readonly string[] SecretSettings = { "token", "user", "key", "apptoken", "userkey" };

    /// <summary>
    /// A `pushover token|user|key ...` line with its secret value replaced by ****, for keeping
    /// in console history; any other line comes back unchanged.
    /// </summary>
    public static string MaskSecretLine(string line)
    {
        var words = (line ?? "").Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 3
            && string.Equals(words[0].TrimStart('/'), "pushover", StringComparison.OrdinalIgnoreCase)
            && SecretSettings.Contains(words[1].ToLowerInvariant()))
            return words[0] + " " + words[1] + " ****";
        return line;
    }
}
