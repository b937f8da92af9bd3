using System.Globalization;

using VALNOTRA.Control;

namespace VALNOTRA.Desktop.Models;

/// <summary>
/// One client's live frame-rate figures, polled from the PERF verb
/// over the per-PID control pipe (key=value fields; absent key = not known).
/// Numeric values are nullable so each field can be individually missing.
/// </summary>
public sealed record SessionPerf
{
  /// <summary>False when the client gave no usable PERF reply.</summary>
  public bool Available { get; init; }
  /// <summary>True when the reply carried the "warming-up" marker.</summary>
  public bool WarmingUp { get; init; }
  public string Error { get; init; } = "";

  public double? Fps { get; init; }
  public double? FrameAvgMs { get; init; }
  public double? FrameP95Ms { get; init; }
  public double? FrameMaxMs { get; init; }
  public double? StaleMs { get; init; }
  public double? UptimeMs { get; init; }

  /// <summary>Textual tokens reported by the client.</summary>
  public string Top { get; init; } = "";
  public string Overlay { get; init; } = "";
  public string Pulse { get; init; } = "";
  public string AutoHunt { get; init; } = "";

  public int? Fibers { get; init; }
  public long? Frames { get; init; }

  /// <summary>UTC time of the poll this snapshot came from.</summary>
  public System.DateTime AtUtc { get; init; }

  /// <summary>Keys recognised in a PERF reply.</summary>
  public static readonly string[] ConsumedKeys = new[] { "fps", "ft_avg", "ft_p95", "ft_max", "stale", "top", "overlay", "pulse", "autohunt", "fibers", "frames", "uptime" };

  /// <summary>Parses a PERF reply. A failed/empty reply yields an unavailable marker.</summary>
  public static SessionPerf Parse(ControlResponse r, System.DateTime atUtc)
  {
    if (r == null) return Unavailable("no reply", atUtc);
    if (!r.Ok) return Unavailable(string.IsNullOrEmpty(r.Error) ? "PERF failed" : r.Error, atUtc);
    var kv = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.Ordinal);
    bool warmingUp = false;
    foreach (string f in r.Fields)
    {
      if (string.IsNullOrEmpty(f)) continue;
      if (f == "warming-up") { warmingUp = true; continue; }
      int eq = f.IndexOf('='); if (eq <= 0) continue;
      kv[f.Substring(0, eq)] = f.Substring(eq + 1);
    }
    static double? Number(System.Collections.Generic.Dictionary<string, string> d, string k)
      => d.TryGetValue(k, out string v) && double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out double x) ? x : (double?)null;
    static string Txt(System.Collections.Generic.Dictionary<string, string> d, string k)
      => d.TryGetValue(k, out string v) ? v : "";
    return new SessionPerf
    {
      Available = true,
      WarmingUp = warmingUp,
      Fps = Number(kv, "fps"),
      FrameAvgMs = Number(kv, "ft_avg"),
      FrameP95Ms = Number(kv, "ft_p95"),
      FrameMaxMs = Number(kv, "ft_max"),
      StaleMs = Number(kv, "stale"),
      UptimeMs = Number(kv, "uptime"),
      Top = Txt(kv, "top"),
      Overlay = Txt(kv, "overlay"),
      Pulse = Txt(kv, "pulse"),
      AutoHunt = Txt(kv, "autohunt"),
      Fibers = Number(kv, "fibers") is double fb ? (int?)fb : null,
      Frames = Number(kv, "frames") is double fr ? (long?)fr : null,
      AtUtc = atUtc,
    };
  }

  public static SessionPerf Unavailable(string error, System.DateTime atUtc) => new() { Available = false, Error = error ?? "", AtUtc = atUtc };
}
