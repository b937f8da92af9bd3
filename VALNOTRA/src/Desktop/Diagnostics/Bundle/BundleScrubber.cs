using System.Text;
using System.Text.RegularExpressions;

namespace VALNOTRA.Desktop.Diagnostics.Bundle;

/// <summary>Options for <see cref="BundleScrubber"/>.</summary>
public sealed class ScrubOptions
{
    /// <summary>
    /// Keep full chatter lines. Off by default: the chat log attributes direct messages and
    /// guild talk to real character names. Whole lines are dropped.
    /// </summary>
    public bool IncludeChat { get; init; }

    /// <summary>Windows user name to replace with <c>%USER%</c>, specifically and case-insensitively.</summary>
    public string? UserName { get; init; }

    /// <summary>Stored account names to replace with <c>&lt;account&gt;</c> (word-bounded).</summary>
    public IReadOnlyList<string> KnownAccounts { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Runtime secrets to replace verbatim with <c>&lt;secret&gt;</c> -- notification
    /// credentials (e.g. a Discord webhook's id and token). Entries shorter than four characters
    /// are ignored rather than masking ordinary text.
    /// </summary>
    public IReadOnlyList<string> KnownSecrets { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Character names known on this machine, replaced with <c>&lt;character&gt;</c> (word-bounded,
    /// case-insensitive).
    /// </summary>
    public IReadOnlyList<string> KnownCharacters { get; init; } = Array.Empty<string>();
}

/// <summary>Redaction counts for one scrub, one line each in the report: "what did we remove?"</summary>
public sealed class ScrubCounts
{
    readonly Dictionary<string, int> _counts = new(StringComparer.Ordinal);

    internal void Add(string rule, int n = 1)
    {
        // Zero counts are not stored, so a rule that never fired is absent from Counts.
        if (n > 0)
            _counts[rule] = Get(rule) + n;
    }

    /// <summary>The counts, rule name to occurrences, for the redaction report.</summary>
    public IReadOnlyDictionary<string, int> Counts => _counts;

    /// <summary>Total redactions across all rule names.</summary>
    public int Total => _counts.Values.Sum();

    /// <summary>Occurrences removed under <paramref name="rule"/>, zero when none fired.</summary>
    public int Get(string rule) => _counts.TryGetValue(rule, out var n) ? n : 0;

    /// <summary>Folds <paramref name="other"/>'s counts in; used to total a whole bundle's report.</summary>
    public void Merge(ScrubCounts other)
    {
        foreach (var kv in other._counts)
            Add(kv.Key, kv.Value);
    }
}

/// <summary>
/// Central redaction pass. Run over every log/text artifact immediately before it is placed in
/// the bundle. Pure and idempotent: <c>Scrub(Scrub(x)) == Scrub(x)</c> for any reasonable input.
/// </summary>
public static class BundleScrubber
{
    // Stable rule names used by the redaction report.
    public const string RuleChat = "chat-lines-dropped";
    public const string RuleLogin = "login-credentials";
    public const string RulePassword = "passwords";
    public const string RuleAccount = "account-names";
    public const string RuleToken = "tokens";
    public const string RuleUserPath = "user-name-in-path";
    public const string RuleUserName = "user-name";
    public const string RuleEmail = "email-addresses";
    public const string RuleIp = "ip-addresses";
    public const string RuleCharacter = "character-names";
    public const string RuleNotifySecret = "notification-secrets";

    /// <summary>
    /// Jwt and Email below omit IgnoreCase and match case-sensitively.
    /// </summary>
    const RegexOptions O = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

    /// <summary>
    /// Scrubs whole text: per line (logs are line-oriented and a login spans one).
    /// </summary>
    public static string Scrub(string? text, ScrubOptions options, ScrubCounts counts)
    {
        // Null becomes an empty string; empty input is returned as it is.
        if (string.IsNullOrEmpty(text)) return text ?? "";

        var sb = new StringBuilder(text.Length);
        // Splitting on \n and restoring each line's trailing \r keeps CRLF and LF endings as they
        // were; for example, "a\r\nb" gives "a\r" and "b".
        var lines = text.Split('\n');
        for (var i = 0; i < lines.Length; i++)
        {
            var raw = lines[i];
            var cr = raw.EndsWith('\r');
            var scrubbed = ScrubLine(cr ? raw[..^1] : raw, options, counts);
            // A dropped line also drops its own newline, so "a\nchat\nb" becomes "a\nb" with no
            // blank line left behind.
            if (scrubbed == null) continue;
            sb.Append(scrubbed);
            if (cr) sb.Append('\r');
            if (i < lines.Length - 1) sb.Append('\n');
        }
        return sb.ToString();
    }

    /// <summary>
    /// Scrubs one line. Returns null when the line should be dropped entirely (chatter).
    /// </summary>
    public static string? ScrubLine(
string line, ScrubOptions options, ScrubCounts counts)
    {
        // Lines containing "ChatLog:" are kept even when they look like chat.
        if (!options.IncludeChat && ChatLine.IsMatch(line) && !line.Contains("ChatLog:"))
        {
            counts.Add(RuleChat);
            return null;
        }

        // Runtime secrets first, verbatim, so nothing downstream (path/word rules) reshapes
        // a secret that was captured as-is.
        foreach (var s in options.KnownSecrets.Where(x => !string.IsNullOrWhiteSpace(x) && x.Trim().Length >= 4)
                                              .OrderByDescending(x => x.Length))
        {
            // Secrets are trimmed and matched case-sensitively.
            line = Sub(line, new Regex(Regex.Escape(s.Trim()), RegexOptions.CultureInvariant),
                _ => "<secret>", RuleNotifySecret, counts);
        }

        // A Discord notification URL carries its own bearer (id/token); redact by SHAPE too
        // so format changes, shorter credentials, or an unconfigured-at-capture value cannot
        // leak.
        line = Sub(line, DiscordWebhook,
            _ => "https://discord.com/api/webhooks/<secret>", RuleNotifySecret, counts);

        // Login command carries account AND password.
        line = Sub(line, Login,
            m => $"LOGIN {m.Groups[1].Value} {m.Groups[2].Value} <account> <password>",
            RuleLogin, counts);

        // Key and separator are kept: "pwd = x" becomes "pwd = <password>".
        line = Sub(line, Password,
            m => m.Groups[1].Value + m.Groups[2].Value + "<password>", RulePassword, counts);

        line = Sub(line, Account,
            m => m.Groups[1].Value + m.Groups[2].Value + "<account>", RuleAccount, counts);

        line = Sub(line, TokenKv,
            m => m.Groups[1].Value + m.Groups[2].Value + "<token>", RuleToken, counts);
        line = Sub(line, Bearer, m => m.Groups[1].Value + " <token>", RuleToken, counts);
        line = Sub(line, Jwt, _ => "<token>", RuleToken, counts);

        line = Sub(line, Email, 
            _ => "<email>", RuleEmail, counts);
        line = Sub(line, Ipv6, _ => "<ip>", RuleIp, counts);
        line = Sub(line, Ipv4,
            m => m.Value is "127.0.0.1" or "0.0.0.0" ? m.Value : "<ip>", RuleIp, counts);

        // Path form first, then the bare user name.
        line = Sub(line, UserPath, _ => "%USER%", RuleUserPath, counts);

        if (!string.IsNullOrWhiteSpace(options.UserName))
            line = Sub(line, Word(options.UserName!), _ => "%USER%", RuleUserName, counts);

        foreach (var acct in options.KnownAccounts)
            if (!string.IsNullOrWhiteSpace(acct))
                line = Sub(line, Word(acct), _ => "<account>", RuleAccount, counts);

        // Character names last.
        foreach (var ch in options.KnownCharacters)
            if (!string.IsNullOrWhiteSpace(ch))
                line = Sub(line, Word(ch), _ => "<character>", RuleCharacter, counts);

        return line;
    }

    /// <summary>
    /// The trimmed name matches case-insensitively wherever no word character touches it: "Al" is
    /// hit in "Al," but not in "Alan".
    /// </summary>
    static Regex Word(string w) =>
        new(@"(?<![\w])" + Regex.Escape(w.Trim()) + @"(?![\w])", O);

    static string Sub(
string input, Regex rx, MatchEvaluator ev, string rule, ScrubCounts counts)
    {
        var n = 0;
        var r = rx.Replace(input, m =>
        {
            var replacement = ev(m);
            // Only replacements that change the text are counted, so scrubbing already redacted
            // text such as "pwd=<password>" again adds nothing.
            if (!string.Equals(replacement, m.Value, StringComparison.Ordinal)) n++;
            return replacement;
        });
        counts.Add(rule, n);
        return r;
    }

    // LOGIN command: the last two fields carry account and password.
    static readonly Regex Login =
        new(@"\bLOGIN\s+(\S+)\s+(\S+)\s+\S+\s+\S+", O);

    /// <summary>
    /// A value is a double- or single-quoted string, or a run up to whitespace, comma, semicolon,
    /// ampersand or quote.
    /// </summary>
    static readonly Regex Password =
        new(@"\b(password|passwd|pwd|pass)(\s*[=:]\s*)(""[^""]*""|'[^']*'|[^\s,;&""']+)", O);
    static readonly Regex Account =
        new(@"\b(account|station[ _]?login|login[ _]?name|username|user[ _]?name|user)(\s*[=:]\s*)(""[^""]*""|'[^']*'|[^\s,;&""']+)", O);
    static readonly Regex TokenKv =
        new(@"\b(auth[_-]?token|access[_-]?token|refresh[_-]?token|token|session[_-]?key|session[_-]?id|sessionid|api[_-]?key|secret|sid)(\s*[=:]\s*)(""[^""]*""|'[^']*'|[^\s,;&""']+)", O);
    static readonly Regex Bearer =
        new(@"\b(Bearer|Basic)\s+[A-Za-z0-9\-._~+/]{8,}=*", O);
    static readonly Regex Jwt =
        new(@"\beyJ[A-Za-z0-9_-]{6,}\.[A-Za-z0-9_-]{6,}\.[A-Za-z0-9_-]{6,}", RegexOptions.CultureInvariant);

    static readonly Regex Email =
        new(@"[A-Za-z0-9._%+\-]+@[A-Za-z0-9\-]+(?:\.[A-Za-z0-9\-]+)*\.[A-Za-z]{2,}", RegexOptions.CultureInvariant);
    /// <summary>
    /// Each octet is 0-255, and the lookarounds reject dotted runs like 1.2.3.4.5 while still
    /// allowing a sentence-ending period.
    /// </summary>
    static readonly Regex Ipv4 =
        new(@"(?<![\w.])(?:(?:25[0-5]|2[0-4]\d|1?\d?\d)\.){3}(?:25[0-5]|2[0-4]\d|1?\d?\d)(?![\w]|\.\w)", RegexOptions.CultureInvariant);
    /// <summary>
    /// Only the full eight-group form matches; a compressed address with :: does not.
    /// </summary>
    static readonly Regex Ipv6 =
        new(@"(?<![\w:])(?:[0-9a-f]{1,4}:){7}[0-9a-f]{1,4}(?![\w:])", O);

    static readonly Regex DiscordWebhook =
        new(@"https://(?:(?:ptb|canary)\.)?discord(?:app)?\.com/api(?:/v\d+)?/webhooks/\S+", O);

    static readonly Regex UserPath =
        new(@"(?<=[\\/]Users[\\/])[^\\/\r\n""'<>|:*?\s]+", O);

    // "(1694153831)[Mon Sep 08 12:00:15 2025] You say, ..." / "says", "tells", "shouts"
    static readonly Regex ChatLine = new(
        @"^\s*\(\d{9,11}\)\[[^\]]+\]\s|" +                        // EQ chat-log timestamp (Unix epoch in parens)
        @"\[chat\b|" +
        @"\b(says|tells you|tells the (group|raid|guild)|says to the \w+|shouts|whispers|" +
        @"tell the \w+)[, ]+[""']", O);
}
