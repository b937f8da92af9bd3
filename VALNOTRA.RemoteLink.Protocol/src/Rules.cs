namespace VALNOTRA.RemoteLink.Protocol;

public readonly record struct ValidationResult(bool Ok, string Error)
{
    public static ValidationResult Valid => new(true, "");
    public static ValidationResult Fail(string error) => new(false, error);
}

/// <summary>Text rules shared by the wire checks and their callers.</summary>
public static class TextRules
{
    /// <summary>A display name: 1 to 64 chars, no control chars, not blank.</summary>
    public static bool IsName(string? s) =>
        s is { Length: > 0 and <= Limits.MaxNameLength } && !string.IsNullOrWhiteSpace(s) && !s.Any(char.IsControl);

    /// <summary>An id or code word: 1 to 64 ASCII letters, digits, '-', '_', '.' or ':'.</summary>
    public static bool IsId(string? s) =>
        s is { Length: > 0 and <= Limits.MaxNameLength }
        && s.All(ch => char.IsAsciiLetterOrDigit(ch) || ch is '-' or '_' or '.' or ':');

    /// <summary>Free text: 1 to 200 chars, no control chars.</summary>
    public static bool IsMessage(string? s) =>
        s is { Length: > 0 and <= Limits.MaxMessageLength } && !s.Any(char.IsControl);
}

/// <summary>
/// The pairing code: eight chars from the unambiguous alphabet the entry boxes accept, shown as
/// two groups of four ("ABCD-EFGH"); the canonical form has no dash.
/// </summary>
public static class LinkCode
{
    public const string Alphabet = "23456789ABCDEFGHJKMNPQRSTUVWXYZ";
    public const int Length = 8;

    public static bool IsCanonical(string? code) =>
        code is { Length: Length } && code.All(Alphabet.Contains);

    /// <summary>A canonical code with a dash in the middle; anything else unchanged.</summary>
    public static string Format(string code) =>
        IsCanonical(code) ? code[..4] + "-" + code[4..] : code;
}
