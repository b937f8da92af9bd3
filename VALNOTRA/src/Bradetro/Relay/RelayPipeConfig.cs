namespace VALNOTRA.Bradetro.Relay;

/// <summary>
/// Resolution of the fleet relay pipe's name, shared by the pipe server and its clients.
/// Both sides must agree on the name for the link to form, which is why it is one definition here and not a magic string repeated at each call site.
/// </summary>
public static class RelayPipeConfig
{
    public const string EnvVar = "YS_FLEET_RELAY_PIPE";
    public const string DefaultPipeName = "YSFleetRelay";
    public const string OffValue = "off";

    /// <summary>
    /// The pipe name to use given the raw env var value.
    /// A nonempty value that is not "off" (case-insensitive, also "none"/"0") is the name itself; an opt-out yields null.
    /// Unset, empty, or whitespace falls back to <see cref="DefaultPipeName"/>: the fleet link defaults ON.
    /// </summary>
    public static string? Resolve(string? envValue) => Resolve(envValue, out _);

    /// <summary>
    /// As <see cref="Resolve(string?)"/>, additionally reporting <paramref name="source"/> so an operator-facing log can say why the pipe is what it is (explicit opt-out vs. derived default vs. explicit name).
    /// </summary>
    /// <param name="source">One of: "default" (env var unset, empty, or whitespace), "off" (explicit opt-out), "env" (explicit name).</param>
    public static string? Resolve(string? envValue, out string source)
    {
        // Null or "  " gives "YSFleetRelay" with source "default". " Off " gives null with source
        // "off". " MyPipe " gives "MyPipe" with source "env".
        var trimmed = envValue?.Trim();

        if (string.IsNullOrEmpty(trimmed))
        {
            source = "default";
            return DefaultPipeName;
        }

        if (IsOff(trimmed))
        {
            // Source reuses OffValue, so it reads "off" for "none" and "0" as well.
            source = OffValue;
            return null;
        }

        source = "env";
        return trimmed;
    }

    /// <summary>True when the value is an explicit opt-out ("off"/"none"/"0").</summary>
    public static bool IsOff(string? value)
    {
        // Trimmed like Resolve. "0" must match exactly, so "00" is a pipe name.
        var trimmed = value?.Trim();
        return string.Equals(trimmed, OffValue, StringComparison.OrdinalIgnoreCase)
            || string.Equals(trimmed, "none", StringComparison.OrdinalIgnoreCase)
            || trimmed == "0";
    }
}
