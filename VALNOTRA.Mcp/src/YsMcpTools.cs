using System.Text.Json.Serialization;
using ModelContextProtocol.Protocol;
using VALNOTRA.Control;

namespace VALNOTRA.Mcp;

/// <summary>list_clients row: launched_by_session / adopted_by_session mark this QA session's test clients.</summary>
public sealed record ClientRow(int Pid, string Character, string Server,
    [property: JsonPropertyName("launched_by_session")] bool LaunchedBySession,
    [property: JsonPropertyName("adopted_by_session")] bool AdoptedBySession);

/// <summary>STATUS as named fields (<see cref="StatusParser"/>).</summary>
public sealed record StatusResult(int Pid, string Character, IReadOnlyDictionary<string, string> Fields);

/// <summary>What the client answered to EXEC, EVAL or MOVETO.</summary>
public sealed record ControlResult(int Pid, string Character, IReadOnlyList<string> Fields);

/// <summary>The newest lines of the client's payload log.</summary>
public sealed record LogTailResult(int Pid, string Character, string Path, IReadOnlyList<string> Lines);

/// <summary>
/// The observe tools: marked clients, STATUS, EXEC (behind <see cref="ExecGuard"/>), EVAL, MOVETO, a window
/// capture and the payload log. Action tools act only on a client this QA session owns unless allowUnowned.
/// </summary>
public sealed class YsMcpTools
{
    private readonly ClientDirectory _clients;
    private readonly IControlTransport _control;
    private readonly LogLocator _logs;
    private readonly IWindowCapture _capture;

    public YsMcpTools(ClientDirectory clients, IControlTransport control, LogLocator logs, IWindowCapture capture)
    {
        _clients = clients;
        _control = control;
        _logs = logs;
        _capture = capture;
    }

    public IReadOnlyList<ClientRow> ListClients() =>
        _clients.ListMarked().Select(c =>
        {
            var adopted = _clients.IsAdopted(c);
            return new ClientRow(c.Pid, c.Character, c.Server, !adopted && _clients.IsOwned(c), adopted);
        }).ToList();

    public StatusResult Status(string? client)
    {
        var c = _clients.Resolve(client);
        var reply = Ok(_control.Status(c.Pid));
        return new StatusResult(c.Pid, c.Character, StatusParser.MaskUnknownVitals(StatusParser.Parse(reply.Fields)));
    }

    public ControlResult Exec(string? client, string command, bool allowUnowned = false)
    {
        var refusal = ExecGuard.Check(command);
        if (refusal != null) throw new ToolError(refusal);
        var c = _clients.ResolveForAction(client, allowUnowned);
        return Result(c, _control.Exec(c.Pid, command.Trim()));
    }

    public ControlResult Eval(string? client, string expression)
    {
        if (string.IsNullOrWhiteSpace(expression)) throw new ToolError("expression is required");
        var c = _clients.Resolve(client);
        return Result(c, _control.Eval(c.Pid, expression));
    }

    public ControlResult MoveTo(string? client, float x, float y, float z, bool allowUnowned = false)
    {
        var c = _clients.ResolveForAction(client, allowUnowned);
        return Result(c, _control.MoveTo(c.Pid, x, y, z));
    }

    public ControlResult MoveStop(string? client, bool allowUnowned = false)
    {
        var c = _clients.ResolveForAction(client, allowUnowned);
        return Result(c, _control.MoveStop(c.Pid));
    }

    public ImageContentBlock Screenshot(string? client, int maxWidth)
    {
        var c = _clients.Resolve(client);
        var (png, _, _) = _capture.CapturePng(c.WindowHandle, maxWidth);
        return ImageContentBlock.FromBytes(png, "image/png");
    }

    public LogTailResult LogTail(string? client, int lines, string? filter)
    {
        var c = _clients.Resolve(client);
        var path = _logs.PayloadLogFor(c.Pid);
        return new LogTailResult(c.Pid, c.Character, path, VALNOTRA.Mcp.LogTail.Read(path, lines, filter));
    }

    private static ControlResult Result(MarkedClient c, ControlResponse r) => new(c.Pid, c.Character, Ok(r).Fields);

    private static ControlResponse Ok(ControlResponse r) => r.Ok ? r : throw new ToolError(r.Error ?? "error");
}
