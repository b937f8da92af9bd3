/*
 * Renders a HealthReport as text. The header line gives side, pid, overall verdict, run kind,
 * trigger and both builds. It is followed by one indented line per check and a further line for
 * each healed change.
 */
using System.Text;

namespace VALNOTRA.Control.Health
{
    /// <summary>The "present the summary" half: one line plus detail lines.</summary>
    public static class HealthSummary
    {
        public static string Format(HealthReport r)
        {
            var sb = new StringBuilder();
            sb.Append("health ").Append(r.Side);
            // A pid of 0 marks the desktop side, which gets no pid.
            if (r.Pid != 0) sb.Append(" pid ").Append(r.Pid);
            sb.Append(": ").Append(r.Overall.ToString().ToUpperInvariant())
              .Append(" (").Append(r.Full ? "full" : "cheap").Append(" run, ").Append(r.Trigger).Append(')');
            sb.Append(" game ").Append(string.IsNullOrEmpty(r.GameBuild) ? "unknown" : r.GameBuild)
              .Append(", add-in ").Append(string.IsNullOrEmpty(r.AddInBuild) ? "unknown" : r.AddInBuild);

            foreach (var c in r.Checks)
            {
                // PadRight(8) fits DEGRADED, the longest verdict, so check ids line up in one
                // column.
                sb.Append('\n').Append("  ").Append(c.Result.ToString().ToUpperInvariant().PadRight(8))
                  .Append(c.Id).Append(": ").Append(c.Detail);
                foreach (var h in c.Healed)
                    sb.Append("\n           healed ").Append(h.Field).Append(' ')
                      .Append(h.OldValue).Append(" -> ").Append(h.NewValue);
            }
            return sb.ToString();
        }
    }
}
