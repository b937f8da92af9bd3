using VALNOTRA.RemoteLink.Protocol;

namespace VALNOTRA.Desktop.RemoteLink;

/// <summary>purpose: dispatch one remote command kind into the local action surface.
/// Reuses <see cref="CommandValidator"/> for the single validation source of truth.</summary>
public sealed class RemoteCommandExecutor
{
    readonly IRemoteLinkActions _actions;

    /// <summary>purpose: bind the executor to the live action surface.</summary>
    public RemoteCommandExecutor(IRemoteLinkActions actions) => _actions = actions;

    /// <summary>purpose: validate then run one command locally.</summary>
    public async Task<(CommandResult Result, string Status)> ExecuteAsync(Command? c)
    {
        // The validator is the only gate here, so any rule a remote request must meet belongs
        // there, not in this method.
        ValidationResult v = CommandValidator.Validate(c);
        if (!v.Ok)
        {
            // A null command has no id, so the reply falls back to 0, and a negative id is clamped
            // to 0.
            return (new CommandResult { Id = Math.Max(0, c?.Id ?? 0), Ok = false, Message = "refused: " + v.Error }, "refused");
        }

        RemoteActionResult r;
        try
        {
            // These indexers assume the validator required each key. A missing key throws
            // KeyNotFoundException, which the catch reports as a failed result rather than
            // crashing the link.
            var a = c!.Args ?? new Dictionary<string, string>();
            r = c.Kind switch
            {
                CommandKind.LaunchCharacter => await _actions.LaunchCharacterAsync(a["character"]).ConfigureAwait(false),
                CommandKind.LaunchSquad     => await _actions.LaunchSquadAsync(a["squad"]).ConfigureAwait(false),
                CommandKind.CloseSession    => _actions.CloseSession(a["session"]),
                CommandKind.CloseAll        => _actions.CloseAll(),
                CommandKind.StartBradetro       => _actions.Bradetro(true, Mode(a["mode"]), a.GetValueOrDefault("session")),
                CommandKind.StopBradetro        => _actions.Bradetro(false, Mode(a["mode"]), a.GetValueOrDefault("session")),
                CommandKind.SquadCommand    => Squad(a),
                _                           => RemoteActionResult.Fail("unknown kind"),
            };
        }
        catch (Exception ex) { r = RemoteActionResult.Fail("error: " + ex.GetType().Name); }

        // Bound the echoed message and strip control chars / newlines for the log + relay status.
        string msg = r.Message.Length > Limits.MaxMessageLength ? r.Message[..Limits.MaxMessageLength] : r.Message;
        // Filtering runs after the 200-character cut, so the final message can be shorter than
        // 200.
        msg = new string(msg.Where(ch => !char.IsControl(ch)).ToArray());
        return (new CommandResult { Id = c!.Id, Ok = r.Ok, Message = msg }, r.Ok ? "ok" : "failed");
    }

    RemoteActionResult Squad(Dictionary<string, string> a)
    {
        CommandValidator.TryParseVerb(a["verb"], out SquadVerb v);
        return _actions.Squad(v, a.GetValueOrDefault("destination"));
    }

    /// <summary>
    /// The match is exact and case-sensitive. Anything other than "combat" or "harvest" falls back
    /// to All.
    /// </summary>
    static BradetroMode Mode(string s) => s switch { "combat" => BradetroMode.Combat, "harvest" => BradetroMode.Harvest, _ => BradetroMode.Craft };
}
