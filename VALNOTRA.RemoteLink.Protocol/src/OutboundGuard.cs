using System.Text.Json;
using System.Text.RegularExpressions;

namespace VALNOTRA.RemoteLink.Protocol;

/// <summary>
/// Last check on outgoing text: no configured forbidden term (the app's account names) may leave,
/// and a name may not read as one of the link's command words.
/// </summary>
public static class OutboundGuard
{
    /// <summary>Read on every check; empty until the app installs its list.</summary>
    public static Func<IReadOnlyList<string>> ForbiddenTerms { get; set; } = () => [];

    private static readonly HashSet<string> CommandWords = new(
        Enum.GetNames<CommandKind>().Concat(Enum.GetNames<SquadVerb>()).Concat(Enum.GetNames<BradetroMode>())
            .Select(JsonNamingPolicy.CamelCase.ConvertName),
        StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The offending term, or null when the text may go. A forbidden term matches anywhere, ignoring
    /// case; with <paramref name="commandWords"/>, any word of the text that is a command word also
    /// matches.
    /// </summary>
    public static string? Check(string text, bool commandWords)
    {
        foreach (var term in ForbiddenTerms() ?? [])
        {
            if (!string.IsNullOrEmpty(term) && text.Contains(term, StringComparison.OrdinalIgnoreCase))
                return term;
        }
        if (!commandWords) return null;
        return Regex.Split(text, @"[^\p{L}\p{N}_]+").FirstOrDefault(CommandWords.Contains);
    }
}

public sealed class RemoteLinkProtocolException : Exception
{
    /// <summary>The relay's error code when the relay sent one.</summary>
    public string? RelayCode { get; }

    public RemoteLinkProtocolException(string message, string? relayCode = null) : base(message) => RelayCode = relayCode;
}
