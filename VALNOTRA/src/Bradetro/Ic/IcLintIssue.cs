namespace VALNOTRA.Bradetro.Ic;

/// <summary>One validation finding in structured form: where, how bad, and the message key and arguments when it has them.</summary>
public sealed class IcLintIssue
{
    public string Path { get; init; } = "";
    public string Arg { get; init; } = "";
    /// <summary>"error" or "warning".</summary>
    public string Severity { get; init; } = "";
    /// <summary>The English text, as the flat Errors/Warnings lists hold it (without the path).</summary>
    public string Message { get; init; } = "";
    public string Suggestion { get; init; } = "";
    public string Key { get; init; } = "";
    public string[] Args { get; init; } = Array.Empty<string>();
    public string Kind { get; init; } = "";

    public static IcLintIssue Make(string path, string arg, string severity, string message) =>
        new() { Path = path ?? "", Arg = arg ?? "", Severity = severity, Message = message ?? "" };

    public static IcLintIssue Make(string path, string arg, string severity, IcMsg m) =>
        new()
        {
            Path = path ?? "", Arg = arg ?? "", Severity = severity, Message = m.Full(),
            Suggestion = m.Suggestion, Key = m.Key, Args = m.Args, Kind = m.Kind,
        };
}
