namespace VALNOTRA.Desktop.Services;

/// <summary>Holds the secrets of one launch and blanks them out of every line before it is shown or logged.</summary>
public sealed class Redactor
{
    private const string Mask = "***";
    private readonly List<string> _secrets = new();

    /// <summary>Blank and null secrets are ignored; longer secrets are scrubbed first so a secret that
    /// contains another is masked whole.</summary>
    public void Register(string? secret)
    {
        if (string.IsNullOrEmpty(secret)) return;
        lock (_secrets)
        {
            if (_secrets.Contains(secret)) return;
            _secrets.Add(secret);
            _secrets.Sort((a, b) => b.Length.CompareTo(a.Length));
        }
    }

    public string Scrub(string? text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        lock (_secrets)
            foreach (var s in _secrets) text = text.Replace(s, Mask, StringComparison.Ordinal);
        return text;
    }
}
