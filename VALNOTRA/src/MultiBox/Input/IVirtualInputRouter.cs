namespace VALNOTRA.MultiBox.Input;

/// <summary>
/// Consumer-facing facade. Resolves a broadcast policy + target sessions,
/// composes one target frame per session (translator first, then the
/// default identity mappings), and delivers all in one transport return —
/// so <c>SendInput</c> sees the whole frame at once, not interleaved with
/// another caller.
/// </summary>
/// <remarks>
/// <para>
/// Tiler, HUD, scripting, and remote-control code uses this rather than
/// <see cref="IKeySender"/> directly. One entry-point through which
/// broadcast / ActiveOnly / RoundRobin / MappedSet policy resolution flows.
/// </para>
/// <para>
/// A failed route (target session gone, transport refused) surfaces via a
/// tray-log entry; no modal dialog and the rest of the broadcast
/// continues.
/// </para>
/// </remarks>
public interface IVirtualInputRouter
{
    /// <summary>
    /// One call may fan out to several sessions under the broadcast policy. The translator runs
    /// once for each target.
    /// </summary>
    void Route(string sessionName, KeyEvent input);
}
