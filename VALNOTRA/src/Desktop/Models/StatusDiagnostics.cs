using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using VALNOTRA.Bradetro.Relay;

namespace VALNOTRA.Desktop.Models;

/// <summary>
/// Host-process self-diagnostics carried as <c>key=value</c> pipe-frame fields. Decoding starts at
/// the <c>schema=</c> field and reads the remaining keys by name, not by position.
/// </summary>
public sealed record StatusDiagnostics
{
    public static readonly StatusDiagnostics None = new();

    /// <summary>The keys this decoder consumes besides <c>schema</c>.</summary>
    public static readonly string[] ConsumedKeys =
    [
        "fibers", "pulseMs", "pollSkips",
        "maxCbMs", "lastWinMs", "enrichMs",
        "vitals", "relay",
    ];

    /// <summary>Raw schema value the host emitted; <c>0</c> when <c>schema=</c> could not be parsed.</summary>
    public int Schema { get; init; }
    public int Fibers { get; init; }
    /// <summary>Most recent pulse period in integer milliseconds.</summary>
    public int PulseMs { get; init; }
    public long PollSkips { get; init; }
    public int MaxCallbackMs { get; init; }
    public int LastWindowPollMs { get; init; }
    public int EnrichMs { get; init; }
    /// <summary>Host marked its vitals sample as unknown this frame (<c>vitals=unknown</c>).</summary>
    public bool VitalsUnknown { get; init; }
    /// <summary>Parsed relay link verdict, or <c>null</c> when the field is absent or unparsable.</summary>
    public RelayLinkState? RelayLink { get; init; }

    /// <summary>Decodes from the field list. Every field is optional; missing or unparsable
    /// numbers become <c>0</c>, and a list without <c>schema=</c> yields <see cref="None"/>.</summary>
    public static StatusDiagnostics Parse(IReadOnlyList<string>? fields)
    {
        if (fields is null) return None;
        int markerIdx = -1;
        for (int i = 0; i < fields.Count; i++)
        {
            if (fields[i]?.StartsWith("schema=", System.StringComparison.Ordinal) == true)
            { markerIdx = i; break; }
        }
        if (markerIdx < 0) return None;
        var kv = new Dictionary<string, string>(System.StringComparer.Ordinal);
        for (int i = markerIdx; i < fields.Count; i++)
        {
            var f = fields[i] ?? "";
            int eq = f.IndexOf('=');
            if (eq > 0) kv[f[..eq]] = f[(eq + 1)..];
        }

        long L(string k) => kv.TryGetValue(k, out var v) && long.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out var x) ? x : 0;
        int I(string k) => (int)System.Math.Clamp(L(k), int.MinValue, int.MaxValue);

        var vitalsUnknown = kv.TryGetValue("vitals", out var vu) && string.Equals(vu, "unknown", System.StringComparison.Ordinal);
        RelayLinkState? link = kv.TryGetValue("relay", out var r) && RelayLinkWire.TryParse(r, out var rl) ? rl : null;

        return new StatusDiagnostics
        {
            Schema = I("schema"),
            Fibers = I("fibers"),
            PulseMs = I("pulseMs"),
            PollSkips = L("pollSkips"),
            MaxCallbackMs = I("maxCbMs"),
            LastWindowPollMs = I("lastWinMs"),
            EnrichMs = I("enrichMs"),
            VitalsUnknown = vitalsUnknown,
            RelayLink = link,
        };
    }
}
