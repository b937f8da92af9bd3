namespace VALNOTRA.Desktop.RemoteLink;

/// <summary>Pure mapping for the Setup page link chip.</summary>
public static class LinkChip
{
    public static LinkChipState Compute(bool localHosting, bool remoteReachable)
    {
        // Remote reachability only matters once hosting locally.
        if (localHosting) return remoteReachable ? LinkChipState.Ready : LinkChipState.LocalOnly;
        // Without local hosting the chip reads NotReady whatever the relay reports.
        return LinkChipState.NotReady;
    }
}
