using System.Text;

namespace VALNOTRA.Bradetro.Ic;

// A flattened step can opt in with `args.expand = "lavish"`: every top-level `${...}` in
// its command is evaluated as LavishScript and spliced back in. Only the heads in
// AllowedHeads are accepted, and a value that comes back empty, NULL or still holding
// `${` fails the whole expansion rather than sending a half-expanded command.
//
// The evaluator is a Func the caller supplies, so the contract can be tested without the game.
public static class IcLavishExpand
{
    public const string Mode = "lavish";

    // Heads the expansion accepts by name.
    public static readonly IReadOnlyCollection<string> AllowedHeads =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "Actor", "Me", "Target", "Zone", "Math", "If" };

    /// <summary>
    /// Case and surrounding spaces are ignored, so " Lavish " opts in; a null step never does.
    /// </summary>
    public static bool IsOptIn(IcStep step)
        => step is not null
           && string.Equals((step.Args.Get("expand") ?? "").Trim(), Mode, StringComparison.OrdinalIgnoreCase);

    // Why a command is not fit to expand; null = fit.
    public static string Check(string text)
    {
        if (string.IsNullOrEmpty(text)) return "empty command";
        var any = false;
        // Every `${` is checked, nested ones too, so `${Math[${Me.X}]}` needs both Math and Me
        // allowed.
        for (var at = text.IndexOf("${", StringComparison.Ordinal); at >= 0;
             at = text.IndexOf("${", at + 2, StringComparison.Ordinal))
        {
            any = true;
            var end = at + 2;
            while (end < text.Length && (char.IsLetterOrDigit(text[end]) || text[end] == '_')) end++;
            var name = text.Substring(at + 2, end - at - 2);
            // `${}` and `${ Me}` both land here.
            if (name.Length == 0) return "a ${...} with no name";
            if (!AllowedHeads.Contains(name))
                return "${" + name + "...} is not a game object (a script variable or path needs a running script)";
        }
        // Brace balance is checked only after every head has passed.
        if (!any) return "nothing to expand";
        foreach (var (_, _, closed) in TopLevel(text))
            if (!closed) return "unbalanced ${...}";
        return null;
    }

    // Expand a command by `evaluate`; null, with `why` set, when any part does not read
    // back as a plain value.
    public static string Expand(string text, Func<string, string> evaluate, out string why)
    {
        why = null;
        if (evaluate is null) { why = "no LavishScript evaluator"; return null; }
        if (string.IsNullOrEmpty(text)) { why = "empty command"; return null; }

        var sb = new StringBuilder();
        var copied = 0;
        // Only outermost blocks reach `evaluate`; inner `${...}` go along inside `expr`.
        foreach (var (start, length, closed) in TopLevel(text))
        {
            if (!closed) { why = "unbalanced ${...}"; return null; }
            var expr = text.Substring(start, length);
            string raw;
            try { raw = evaluate(expr); }
            catch (Exception e) { why = expr + ": " + e.GetType().Name; return null; }
            // The value is trimmed, and "NULL" in any case counts as missing.
            var value = raw?.Trim();
            if (string.IsNullOrEmpty(value)
                || string.Equals(value, "NULL", StringComparison.OrdinalIgnoreCase)
                || value.Contains("${", StringComparison.Ordinal))
            {
                why = expr + " read '" + raw + "'";
                return null;
            }
            // Text between blocks is copied verbatim: "go ${Math[1+1]} now" with the block read as
            // "2" gives "go 2 now".
            sb.Append(text, copied, start - copied).Append(value);
            copied = start + length;
        }
        sb.Append(text, copied, text.Length - copied);
        return sb.ToString();
    }

    // Each outermost `${...}`: where it starts, how long it is, and whether its braces close.
    private static IEnumerable<(int Start, int Length, bool Closed)> TopLevel(string text)
    {
        var from = 0;
        while (true)
        {
            var at = text.IndexOf("${", from, StringComparison.Ordinal);
            if (at < 0) yield break;
            var depth = 0;
            var close = -1;
            // The scan starts on the `{` of `${`, so depth 1 means inside the block; any `{`, with
            // or without `$`, nests one level.
            for (var i = at + 1; i < text.Length; i++)
            {
                if (text[i] == '{') depth++;
                else if (text[i] == '}' && --depth == 0) { close = i; break; }
            }
            if (close < 0)
            {
                // An unclosed block runs to the end of the text and ends the scan.
                yield return (at, text.Length - at, false);
                yield break;
            }
            yield return (at, close - at + 1, true);
            from = close + 1;
        }
    }
}
