/*
 * A plain holder for how to reach a zone, with no logic or checks on its fields.
 */
namespace VALNOTRA.Bradetro.Ic;

public sealed class IcTravelInfo
{
    public string Method { get; set; }

    public string OutsideZoneShortName { get; set; }

    public string ZoneInActor { get; set; }

    // `x y z`
    public float[] ZoneInLoc { get; set; }

    // `x y z`
    public float[] DoorLoc { get; set; }

    public bool WaterCrossing { get; set; }
}
