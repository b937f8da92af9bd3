using VALNOTRA.Control;

namespace VALNOTRA.Desktop.Services;

/// <summary>
/// What <c>SessionBarViewModel</c> needs from a managed session's control path —
/// arbitrary commands, script scoping, target-scoped relay — on top of the
/// payload-status surface it inherits from <see cref="IPayloadControl"/>. The
/// production <c>SessionControl</c> satisfies it (member-for-member); tests
/// substitute a stub, which is the seam that lets a session tile's control
/// requests be driven through Core without a real game session.
/// </summary>
public interface ISessionControl : IPayloadControl
{
    /// <summary>
    /// Exec sends the command over this session's own control path.
    /// </summary>
    ControlResponse Exec(string command);

    /// <summary>Arm the EQ2 Combat/Combat Regen text log so <c>Bradetro.CombatValue</c>
    /// has something to read — the same barriered arm/wait/query sequence Fire
    /// Timer uses. Key readiness must be established first: a just-launched
    /// client flags <c>NOINPUT</c> for a few seconds after login, which drops the
    /// symbol ON + period OFF a few ms apart and leaves the log dark.</summary>
    ControlResponse EnableCombatLog();

    /// <summary>
    /// Relay adds a target, so the command is aimed at another session rather than run here.
    /// </summary>
    ControlResponse Relay(string target, string command);

    ControlResponse RunScript(string name);
    /// <summary>
    /// mode is passed through as text, and the receiving side decides which values it accepts.
    /// </summary>
    ControlResponse Press(string key, string mode);
    /// <summary>
    /// Send takes a whole ControlRequest, for requests the typed helpers don't cover.
    /// </summary>
    ControlResponse Send(ControlRequest request);
}
