namespace VALNOTRA.Payload;

/// <summary>
/// Render-loop viewport poll that reclamps a resized panel shell.
///
/// This object detects a **stable settled viewport size** and reports when to
/// ask the host to reclamp. The decision is pure and host-free so it can be
/// unit-tested without the game.
///
/// It must be ticked from the **render thread** (the ImGui viewport changes
/// only there).
/// </summary>
public sealed class PanelViewportReclamp
{
    /// <summary>Ignore degenerate viewports (a surface measured as zero before its first render).</summary>
    public const int MinDimension = 64;

    /// <summary>
    /// A freshly observed size must hold for this many consecutive render
    /// frames before it is *applied*; a size that changes again before then
    /// is treated as motion.
    /// </summary>
    public const int StableFrames = 3;

    private int _appliedW;
    private int _appliedH;
    private int _pendingW;
    private int _pendingH;
    private int _pendingFrames;

    /// <summary>Last applied width, or 0 before the first successful observation.</summary>
    public int AppliedWidth => _appliedW;
    /// <summary>Last applied height, or 0 before the first successful observation.</summary>
    public int AppliedHeight => _appliedH;

    /// <summary>
    /// Observes the current viewport size for this frame.
    /// </summary>
    /// <remarks>
    /// A value that changes before it holds again is treated as motion and
    /// the pending value restarts.
    /// </remarks>
    /// <returns>True if the host should re-measure its surfaces now.</returns>
    public bool Observe(int width, int height)
    {
        // A too-small size also discards pending progress, so counting restarts afterwards.
        if (width < MinDimension || height < MinDimension)
        {
            _pendingFrames = 0;
            return false;
        }
        // Returning to the applied size cancels a pending change.
        if (width == _appliedW && height == _appliedH)
        {
            _pendingFrames = 0;
            return false;
        }

        // A zero count restarts the pending size even when its dimensions match, as after a reset
        // above.
        if (_pendingFrames == 0 || width != _pendingW || height != _pendingH)
        {
            _pendingW = width;
            _pendingH = height;
            _pendingFrames = 1;
        }
        else _pendingFrames++;

        // With 800x600 applied, three frames of 1024x768 return true on the third. Widths 1024,
        // 1030, 1030, 1030 return true on the fourth.
        if (_pendingFrames < StableFrames) return false;

        // The first stable size after 0x0 also applies, so the host gets an initial re-measure.
        _appliedW = width;
        _appliedH = height;
        _pendingFrames = 0;
        return true;
    }
}
