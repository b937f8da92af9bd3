using System.Linq;
using VALNOTRA.RemoteLink.Protocol;

namespace VALNOTRA.Desktop.RemoteLink;

/// <summary>
/// The ONE place a computer's own name becomes a displayable, non-command-colliding string.
/// Every site that surfaces a name to the user goes through
/// <see cref="Safe"/>, so a name that would collide with a command word can never
/// reach a confirmation surface, peer list, or picker.
///
/// This is DISPLAY: it changes what the user reads and nothing about what a
/// command is addressed to or authorized by.
/// </summary>
public static class RemoteLinkDisplayName
{
    /// <summary>What an empty or colliding name is shown as.</summary>
    public const string Fallback = "Computer";

    /// <summary>
    /// A name safe to show: control-stripped and colliding names replaced by <see cref="Fallback"/>.
    /// </summary>
    public static string Safe(string? n)
    {
        var s = Sanitize(n);
        // A colliding name becomes Fallback, and Fallback is not checked again.
        if (Collides(s)) s = Sanitize(Fallback);
        return s;
    }

    /// <summary>True when the NAME's own bytes would tokenize as a command word.</summary>
    public static bool Collides(string? name) => !string.IsNullOrEmpty(name)
        && OutboundGuard.Check(name!, true) is not null;

    /// <summary>
    /// Drops control characters and any character outside letters, digits, space and a few
    /// plain punctuation marks, then caps the length. A computer name is not allowed to carry
    /// terminal escapes or line breaks into a dialog or a log.
    /// </summary>
    private static string Sanitize(string? n)
    {
        // Whitelist filter. char.IsLetterOrDigit accepts letters from any script, so non-Latin
        // names survive.
        var s = new string((n ?? "").Where(ch =>
            char.IsLetterOrDigit(ch) || ch == ' ' || ch == '-' || ch == '_' || ch == '.'
            || ch == '\'' || ch == '(' || ch == ')').ToArray()).Trim();
        // Trims again because the cut can leave a trailing space. For example, a 70-character name
        // keeps its first 64 characters.
        if (s.Length > Limits.MaxNameLength) s = s[..Limits.MaxNameLength].Trim();
        // Safe therefore never returns an empty string.
        return s.Length == 0 ? Fallback : s;
    }
}
