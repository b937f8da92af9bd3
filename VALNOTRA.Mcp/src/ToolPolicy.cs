using Microsoft.Extensions.Logging;

namespace VALNOTRA.Mcp;

/// <summary>
/// Who is calling. Carried explicitly per registration — there is no global action
/// environment.
/// </summary>
public sealed record CallerInfo(string Id)
{
    /// <summary>
    /// Callers compare by record value, so any CallerInfo with the same Id counts as this caller.
    /// </summary>
    public static readonly CallerInfo LocalStdio = new("local-stdio");
    public static readonly CallerInfo InApp = new("in-app");
}

/// <summary>
/// Allows a fixed set of tools to one caller.
/// </summary>
public sealed class InternalToolPolicy : IToolPolicy
{
    private readonly HashSet<string> _allowed;
    private readonly CallerInfo _caller;

    /// <summary>For the local stdio caller; defaults to every tool.</summary>
    public InternalToolPolicy(IEnumerable<string>? allowed = null) : this(CallerInfo.LocalStdio, allowed) { }

    public InternalToolPolicy(CallerInfo caller, IEnumerable<string>? allowed = null)
    {
        _caller = caller;
        // Null allows every tool; an empty list allows none. Names are case-sensitive.
        _allowed = new HashSet<string>(allowed ?? ToolNames.All, StringComparer.Ordinal);
    }

    public bool IsAllowed(string tool, CallerInfo caller)
        => caller == _caller && _allowed.Contains(tool);
}

/// <summary>
/// Runs one tool call behind the gate: the policy denies before any work, and the
/// outcome is logged with names/lengths only.
/// </summary>
public sealed class ToolGate
{
    readonly IToolPolicy _policy;
    readonly CallerInfo _caller;
    readonly ILogger _log;

    public ToolGate(IToolPolicy policy, CallerInfo caller, ILogger log)
    {
        _policy = policy; _caller = caller; _log = log;
    }

    public T Run<T>(string tool, string? client, IReadOnlyList<(string Name, int Length)> argLengths, Func<T> body)
    {
        // A refusal is thrown before anything is logged or measured, so denied calls leave no log
        // line.
        if (!_policy.IsAllowed(tool, _caller))
            throw new ToolError("tool not allowed for this caller");

        var sw = System.Diagnostics.Stopwatch.StartNew();
        var lens = string.Join(",", argLengths.Select(a => $"{a.Name}:{a.Length}"));
        try
        {
            var result = body();
            _log.LogInformation("tool={Tool} client={Client} argLens={Lens} result=ok ms={Ms}",
                tool, client ?? "-", lens, sw.ElapsedMilliseconds);
            return result;
        }
        catch (Exception e)
        {
            _log.LogInformation("tool={Tool} client={Client} argLens={Lens} result=error({Kind}) ms={Ms}",
                tool, client ?? "-", lens, e is ToolError ? "tool" : e.GetType().Name, sw.ElapsedMilliseconds);
            throw;
        }
    }
}
