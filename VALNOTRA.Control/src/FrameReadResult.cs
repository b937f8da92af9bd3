/*
 * Outcomes of reading one frame: a complete line, or why none arrived.
 */
namespace VALNOTRA.Control
{
    internal enum FrameReadResult
    {
        Line,
        Closed,
        Truncated,
        Timeout,
        TooLarge,
    }
}
