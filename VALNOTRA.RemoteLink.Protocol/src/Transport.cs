namespace VALNOTRA.RemoteLink.Protocol;

/// <summary>
/// Example: a 262,144-byte JPEG is 349,528 base64 chars, leaving room under MaxFrameBytes (409,600)
/// for the JSON envelope; a 9,216-byte chunk is 12,288 chars, under the 16,384 control cap.
/// </summary>
public static class Limits
{
    /// <summary>Default cap for control messages (text JSON).</summary>
    public const int MaxControlFrameBytes = 16_384;
    /// <summary>Cap for a JPEG inside a thumbnail message.</summary>
    public const int MaxThumbnailJpegBytes = 262_144;
    /// <summary>Receiver-side size accepted before full decode: the
    /// largest thumbnail message output. Text is separately capped.</summary>
    public const int MaxFrameBytes = 400 * 1024; // 400 KB
    public const int MaxNameLength = 64;
    public const int MaxRosterEntries = 200;
    public const int MaxSquadMembers = 50;
    public const int MaxMessageLength = 200;
    /// <summary>Largest accepted bundle archive.</summary>
    public const int MaxBundleBytes = 8 * 1024 * 1024;
    /// <summary>Chunk payload size (base64 of this fits under MaxControlFrameBytes).</summary>
    public const int BundleChunkBytes = 9 * 1024;
}

public enum BundleState
{
    Waiting,
    Allowed,
    Declined,
    TimedOut,
    Received,
    Failed
}

/// <summary>
/// attempt counts from 0; returning null ends reconnecting.
/// </summary>
public interface IReconnectPolicy
{
    /// <summary>Delay before attempt number `attempt` (0-based), or null to stop.</summary>
    TimeSpan? NextDelay(int attempt, Exception lastError);
}
