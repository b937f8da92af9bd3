/*
 * Accumulates sampled allocation bytes per type name and GC counts per (depth, reason) pair under
 * one lock. Drain formats them into one summary line and clears everything, so each line covers
 * only what was added since the previous Drain. AddAllocation and AddGc may run on any thread.
 */
namespace VALNOTRA.Payload;

/// Tallies sampled allocations by type and GC counts by generation and reason,
/// drained once per reporting period into one `[gcalloc]` summary line.

internal sealed class BradetroGcAllocTally {
    private readonly object _gate = new();
    /// <summary>
    /// Not readonly because TrimLocked replaces the dictionary. A type's Large flag sticks once any
    /// of its samples was large.
    /// </summary>
    private Dictionary<string, (long Bytes, bool Large)> _types =
        new(StringComparer.Ordinal);
    private readonly Dictionary<(int Depth, int Reason), int> _gcs = new();
    private long _sampledBytes, _largeBytes;

    /// <summary>
    /// Unknown codes fall through to a generic name, e.g. 20 becomes "Reason20".
    /// </summary>
    internal static string ReasonName(int reason) => reason switch {
        0 => "AllocSmall",
        1 => "Induced",
        2 => "LowMemory",
        3 => "Empty",
        4 => "AllocLarge",
        5 => "OutOfSpaceSOH",
        6 => "OutOfSpaceLOH",
        7 => "InducedNotForced",
        8 => "Internal",
        9 => "InducedLowMemory",
        10 => "InducedCompacting",
        11 => "LowMemoryHost",
        12 => "PMFullGC",
        13 => "LowMemoryHostBlocking",
        _ => "Reason" + reason,
    };
    internal void AddAllocation(string type, long bytes, bool large) {
        // Zero or negative sizes neither count toward totals nor create an entry.
        if (bytes <= 0) return;
        type = string.IsNullOrEmpty(type) ? "?" : type;
        lock (_gate) {
            // For a new type, e is default (0, false), so the first sample stores exactly (bytes,
            // large).
            _types.TryGetValue(type, out var e);
            _types[type] = (e.Bytes + bytes, e.Large || large);
            _sampledBytes += bytes;
            if (large) _largeBytes += bytes;
            // When a 4097th name arrives, only the 2048 largest are kept; the running totals keep
            // the dropped bytes, so the top rows can sum to less than sampledMB.
            if (_types.Count > 4096) TrimLocked();
        }
    }
    internal void AddGc(int depth, int reason) {
        lock (_gate) {
            _gcs.TryGetValue((depth, reason), out var n);
            _gcs[(depth, reason)] = n + 1;
        }
    }
    /// The `[gcalloc]` summary line for the period just drained, or null when
    /// nothing was recorded in it.
    internal string Drain(int periodSec, int top = 8) {
        lock (_gate) {
            // A period with neither GCs nor sampled allocations prints nothing.
            if (_sampledBytes == 0 && _gcs.Count == 0) return null;
            var b = new System.Text.StringBuilder(256);
            b.Append("[gcalloc] ").Append(periodSec).Append("s: ");
            // Gen-2 first, then gen-1.
            int[] order = { 2, 1 };
            for (int o = 0; o < order.Length; o++) {
                int depth = order[o];
                var rows = _gcs.Where(kv => kv.Key.Depth == depth)
                               .OrderByDescending(kv => kv.Value).ToList();
                // A generation with no GCs prints as "gen2=0" without the reason list.
                b.Append("gen").Append(depth).Append('=').Append(rows.Sum(kv => kv.Value));
                if (rows.Count > 0) {
                    b.Append(" (")
                     .Append(string.Join(",", rows.Select(
                         kv => ReasonName(kv.Key.Reason) + '=' + kv.Value)))
                     .Append(')');
                }
                b.Append(' ');
            }
            // "0.#" with invariant culture renders 1572864 bytes as "1.5" with a '.' separator
            // regardless of locale.
            b.Append("sampledMB=")
             .Append((_sampledBytes / (1024.0 * 1024.0)).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture))
             .Append(" lohSampledMB=")
             .Append((_largeBytes / (1024.0 * 1024.0)).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture))
             .Append(" top:");
            foreach (var (n, (bytes, large)) in _types
                         .OrderByDescending(kv => kv.Value.Bytes).Take(top)) {
                b.Append(' ').Append(n).Append(large ? "(LOH)" : "").Append('=')
                 .Append((bytes / (1024.0 * 1024.0))
                     .ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)).Append("MB");
            }
            _types.Clear();
            _gcs.Clear();
            _sampledBytes = _largeBytes = 0;
            return b.ToString();
        }
    }
    private void TrimLocked() {
        _types = _types.OrderByDescending(kv => kv.Value.Bytes).Take(2048)
            .ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.Ordinal);
    }
}
