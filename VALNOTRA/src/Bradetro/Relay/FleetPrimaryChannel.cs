namespace VALNOTRA.Bradetro.Relay;

/// <summary>
/// One client's self-report of its own state, the body a non-primary client publishes on <see cref="FleetPrimaryChannel.ReportTopic"/> so the primary's fleet map can show it.
/// </summary>
public sealed class FleetClientState
{
    /// <summary>
    /// Every string defaults to empty rather than null, so a reporter may leave any field unset.
    /// </summary>
    public string Session { get; init; } = "";
    public string Character { get; init; } = "";
    public string LastError { get; init; } = "";
    public string ToldPrimary { get; init; } = "";
    public string Class { get; init; } = "";
    public string Zone { get; init; } = "";
    /// <summary>
    /// Defaults to -1, so a report that leaves it unset differs from a real 0%.
    /// </summary>
    public int HealthPercent { get; init; } = -1;
    public int PowerPercent { get; init; } = -1;
    public int Level { get; init; }
    public string Doing { get; init; } = "";
    public DateTime? ConnectedSinceUtc { get; init; }
    public bool InCombat { get; init; }
    public bool Dead { get; init; }

    /// <summary>Receipt stamp, filled by the receiver rather than the publisher, so the consumer owns the clock.</summary>
    public DateTime LastSeenUtc { get; init; }
    /// <summary>True once the latest report is older than <see cref="FleetPrimaryChannel.ClientStaleAfter"/>: the client may still be alive, but its numbers may be out of date.</summary>
    public bool Stale { get; init; }
}

/// <summary>
/// Wire contract for the fleet's designated primary. Topic names are the wire contract; never change one independently of its peers.
/// </summary>
public static class FleetPrimaryChannel
{
    /// <summary>
    /// The fleet primary channel's topic.
    /// </summary>
    public const string Topic = "ysadd.fleet.primary";

    /// <summary>
    /// The client self-report channel: non-primary clients publish their own <see cref="FleetClientState"/> snapshot here.
    /// </summary>
    public const string ReportTopic = "ysadd.fleet.client";

    /// <summary>How often each client reports its own state.</summary>
    public static readonly TimeSpan ReportInterval = TimeSpan.FromSeconds(5);
    /// <summary>A report older than this is treated as stale.</summary>
    public static readonly TimeSpan ClientStaleAfter = TimeSpan.FromSeconds(20);
    /// <summary>Minimum gap between two pushes for one client.</summary>
    public static readonly TimeSpan MinReportGap = TimeSpan.FromSeconds(1);
    /// <summary>How often the host re-stamps its collected state onto the relay, so a client that connects after the last change still receives it.</summary>
    public static readonly TimeSpan HostRepublishInterval = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Replaces '|' with '_' and CR or LF with a space, so a value cannot add a separator or line
    /// break: "a|b\nc" becomes "a_b c". Null becomes empty.
    /// </summary>
    internal static string Clean(string? s) => (s ?? string.Empty).Replace('|', '_').Replace('\r', ' ').Replace('\n', ' ');
}
