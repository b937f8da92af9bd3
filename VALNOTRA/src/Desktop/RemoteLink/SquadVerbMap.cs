using VALNOTRA.RemoteLink.Protocol;

namespace VALNOTRA.Desktop.RemoteLink;

/// <summary>purpose: a small typed enum from the phone → the exact OC command line + whether it targets the primary only or every session.
/// No free-text command ever crosses the wire; an encoding/reporting change is a one-place edit here.</summary>
public static class SquadVerbMap
{
    /// <summary>OC command names (after <c>oc !ci -</c>) that the mapped squad verbs use.</summary>
    public static readonly IReadOnlyList<string> OcCommandNames = new[]
        { "Follow", "Come2Me", "holdup", "letsgo", "assist", "evac", "Revive", "pause", "resume", "AcceptQuest", "Repair", "CallGH" };

    /// <summary>purpose: where a mapped squad verb applies.</summary>
    public enum Scope
    {
        /// <summary>purpose: send only into the marked primary (every <c>oc !ci -</c> fleet line).</summary>
        PrimaryOnly,
        /// <summary>purpose: send into every running session (bell travel).</summary>
        EverySession,
    }

    /// <summary>purpose: the mapped fleet line + where it applies.</summary>
    public sealed record Mapped(Scope Scope, string Line);

    /// <summary>purpose: map a verb to its line, or null for <see cref="SquadVerb.TravelByBell"/> without a known destination.</summary>
    public static Mapped? Map(SquadVerb verb, string? destination, string primary)
    {
        // A name containing a space is wrapped in quotes so the command line reads it as one
        // argument, for example Red Fox becomes "Red Fox".
        static string Q(string s) => s.Contains(' ') ? "\"" + s + "\"" : s;
        // For primary Red Fox this yields igwbn:"Red Fox", the target used by the follow, converge
        // and assist lines.
        string Others() => "igwbn:" + Q(primary);
        switch (verb)
        {
            case SquadVerb.FollowMe:      return Fleet("Follow", Others(), Q(primary));
            // Stay-here has no command of its own. It turns Follow off for all sessions.
            case SquadVerb.StopFollow:    return Fleet("Follow", "all", "off");           // stop-follow
            case SquadVerb.Come2Me:       return Fleet("Come2Me", Others(), Q(primary));
            case SquadVerb.HoldUp:        return Fleet("holdup", "all");
            case SquadVerb.LetsGo:        return Fleet("letsgo", "all");
            case SquadVerb.AssistMe:      return Fleet("assist", Others(), Q(primary));
            case SquadVerb.Evac:          return Fleet("evac", "all");
            case SquadVerb.Revive:        return Fleet("Revive", "all");
            case SquadVerb.Pause:         return Fleet("pause", "all");
            case SquadVerb.Resume:        return Fleet("resume", "all");
            case SquadVerb.Accept:        return Fleet("AcceptQuest", "all");
            case SquadVerb.Repair:        return Fleet("Repair", "all");
            case SquadVerb.CallGuildHall: return Fleet("CallGH", "all");
            // The destination is appended unescaped, so membership in BellDestinations is the only
            // bound on what reaches this line.
            case SquadVerb.TravelByBell when destination is not null && CommandValidator.BellDestinations.Contains(destination):
                return new Mapped(Scope.EverySession, "mariner_bell_city_travel_" + destination);
            default:                      return null;   // BellTravel without a known destination
        }
    }

    /// <summary>
    /// Every fleet line is PrimaryOnly. For example, Fleet("holdup", "all") gives "oc !ci -holdup
    /// all", and a non-null arg adds one more space-separated token.
    /// </summary>
    static Mapped Fleet(string cmd, string forWho, string? arg = null)
        => new(Scope.PrimaryOnly, "oc !ci -" + cmd + " " + forWho + (arg is null ? "" : " " + arg));
}
