/*
 * Enumerates fourteen squad orders, from FollowMe to TravelByBell.
 */
namespace VALNOTRA.RemoteLink.Protocol;

public enum SquadVerb
{
    FollowMe, StopFollow, Come2Me, HoldUp, LetsGo, AssistMe, Evac, Revive,
    Pause, Resume, Accept, Repair, CallGuildHall, TravelByBell
}
