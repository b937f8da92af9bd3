namespace VALNOTRA.Payload;

/// <summary>The poll blind's per-observation decision; see the type's remarks.</summary>
public enum OverlayDragPollBlindAction
{
    /// <summary>Nothing to do this observation.</summary>
    None,
    /// <summary>Push the suppression envelope onto the gate.</summary>
    Engage,
    /// <summary>Pop the envelope the poll pushed.</summary>
    Release,
}

/// <summary>
/// Poll backstop for the HUD surfaces' <c>dragActive</c> predicates.
///
/// A surface's own drag detection depends on the UI context it captures, so a
/// press already in flight when a surface obtains the display can go unseen.
/// This poll evaluates the drag state independently of those predicates and
/// decides whether to engage or release the suppression envelope.
///
/// Pure and host-free on purpose: a false engage or a false release inside the
/// game is hard to diagnose, so the decision is kept unit-testable. This is the
/// same pure-helper discipline as <see cref="PanelViewportReclamp"/>.
/// </summary>
public static class OverlayDragPollBlind
{
    /// <summary>One poll observation's action; mutates the carried state.</summary>
    public static OverlayDragPollBlindAction Next(
        bool guardEnabled, bool dragActive, bool surfaceCaptured,
        bool currentlySuppressed, ref bool held)
    {
        // Guard on and a drag in progress: hold, and engage only if nothing
        // already suppresses.
        if (guardEnabled && dragActive)
        {
            if (currentlySuppressed) return OverlayDragPollBlindAction.None;
            // Records that the poll pushed the envelope, so the next non-drag observation can release it.
            held = true;
            return OverlayDragPollBlindAction.Engage;
        }
        // Release happens once per held drag, since held clears here and later idle polls return
        // None. Turning the guard off mid-drag also takes this path and releases as a drag end
        // would.
        if (!held) return OverlayDragPollBlindAction.None;
        held = false;
        // A surface that is capturing keeps its own envelope and releases it
        // itself; the poll releases only the envelope it pushed.
        return OverlayDragPollBlindAction.Release;
    }
}
