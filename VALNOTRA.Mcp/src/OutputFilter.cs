using System.Text.RegularExpressions;

namespace VALNOTRA.Mcp;

/// <summary>
/// Scrub of launcher output before it reaches Claude: any line that may name an
/// account or credential is hidden, everything else passes.
/// </summary>
public static class OutputFilter
{
    public const string Hidden = "[line hidden: may name an account or credential]";

    /// <summary>Words and key names that can carry a secret, whatever the value looks like.</summary>
    private static readonly Regex Sensitive = new(
        @"\bpass(word|wd|phrase)s?\b" +
        @"|\bpass\s*[:=]" +
        @"|account|acct" +
        @"|station\s*(login|name)" +
        @"|credential|secret|token" +
        @"|\blogin\s*[:=]",
        RegexOptions.Compiled | RegexOptions.IgnoreCase, TimeSpan.FromSeconds(1));

    /// <summary>
    /// An unknown-option error from the launcher. It names only the option, so it
    /// passes as is even when the option's name contains a sensitive word.
    /// </summary>
    private static readonly Regex UnknownOption = new(
        @"^\s*error:\s*unknown argument '--[A-Za-z][A-Za-z0-9-]*'\s*$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase, TimeSpan.FromSeconds(1));

    public static string Line(string line)
    {
        var text = line ?? "";
        // The unknown-option check runs first, so it overrides Sensitive. A null line comes back
        // as an empty string.
        return UnknownOption.IsMatch(text) ? text : Sensitive.IsMatch(text) ? Hidden : text;
    }
}
