using System;
using System.Globalization;
using System.Linq;

namespace VALNOTRA.Desktop.Localization;

/// <summary>
/// Format-string helper for translated display text: a key is looked up through a caller-supplied
/// lookup, and a missing key falls back to the shipped English literal, so a bare key id is never shown.
/// </summary>
/// <remarks>
/// A translation is a complete replacement format string with the same {0}/{1}/{2} positions as
/// the English original. Formatting uses the invariant culture.
/// </remarks>
public static class LocFormat
{
    /// <summary>The translated format string, or <c>null</c> when there is no lookup or the key has no translation.</summary>
    public static string? TryLookup(Func<string, string>? lookup, string key)
    {
        if (lookup == null || string.IsNullOrEmpty(key)) return null;
        string? value;
        try { value = lookup(key); }
        catch { return null; }   // a broken catalogue must never take down the line it decorates
        return !string.IsNullOrEmpty(value) && !string.Equals(value, key, StringComparison.Ordinal) ? value : null;
    }

    /// <summary>Translation-aware <c>string.Format</c>: <paramref name="key"/>'s translated format
    /// string when one exists, otherwise <paramref name="englishFormat"/>'s English literal.</summary>
    public static string Text(Func<string, string>? lookup, string key, string englishFormat, params object[] args)
        => Format(TryLookup(lookup, key) ?? englishFormat, args);

    /// <summary>Never-throwing <c>string.Format</c> with the invariant culture.</summary>
    /// <remarks>A null format is treated as empty and a null argument array as no arguments. When the
    /// format string does not fit the arguments, the arguments are appended to it, space-separated.</remarks>
    public static string Format(string? format, params object[] args)
    {
        format ??= string.Empty;
        args ??= Array.Empty<object>();
        if (args.Length == 0) return format;   // nothing to fill
        try
        {
            return string.Format(CultureInfo.InvariantCulture, format, args);
        }
        catch (FormatException)
        {
            // A malformed format string must degrade, never throw: keep the text and append the values.
            var tail = string.Join(" ", args.Select(a => Convert.ToString(a, CultureInfo.InvariantCulture) ?? ""));
            return format.Length == 0 ? tail : format + " " + tail;
        }
    }
}
