using VALNOTRA.Input.Binding;

namespace VALNOTRA.MultiBox.Input;

/// <summary>
/// Per-session translation from one <see cref="KeyCode"/> to another before
/// delivery. Lets a tile map its action keys ({1..6}) to its session's own
/// chat alt-binds ({F1..F6}, EQ2's +target hotbuttons) so /assistoff's
/// target-before-action rotations work.
/// </summary>
/// <remarks>
/// <para>
/// Applies when resolving active sessions, before <see cref="KeyEvent"/>
/// frames are built. Implementations should be allocation-light — every
/// session is asked on every <see cref="IVirtualInputRouter.Route"/> call.
/// </para>
/// <para>
/// <see cref="VALNOTRA.Input.Engine.KeyResolver"/> is the default
/// implementation: an empty registry returns the source event unchanged
/// (the common case), and an unbound key passes through untranslated.
/// </para>
/// </remarks>
public interface IActionTranslator
{
    /// <summary>
    /// Return the event the named session should actually receive. Called
    /// once per selected session during <see cref="IVirtualInputRouter.Route"/>;
    /// must not throw.
    /// </summary>
    KeyEvent Translate(string sessionName, KeyEvent source);
}
