/*
 * Drives a druid travel approach by asking a navigator to approach a point, then mapping the
 * navigator's travel state onto DruidApproachState. The navigator comes fresh from the delegate on
 * every call, and an exception there counts as no navigator. _ours records that Begin started the
 * current route. Poll clears it once the route ends, and Cancel stops the navigator only while the
 * flag is set.
 */
using System;
using YS.EQ2.Travel;
using VALNOTRA.Bradetro.Nav;
using YS.Nav;

namespace VALNOTRA.Payload;

/// <summary>
/// Druid travel approach driven by the navigator. Only stops a route that it started itself.
/// </summary>
public sealed class BradetroDruidTravelNav : IDruidTravelNav
{
    private readonly Func<BradetroNavigator> _navigator;
    private bool _ours;

    public BradetroDruidTravelNav(Func<BradetroNavigator> navigator)
    {
        _navigator = navigator;
    }

    public bool Begin(float x, float y, float z, float arrivalRadius, out string? error)
    {
        error = null;
        BradetroNavigator? nav;
        try { nav = _navigator?.Invoke(); }
        catch { nav = null; }

        if (nav == null)
        {
            error = "no navigator wired";
            return false;
        }
        // Without a mover the navigator cannot drive movement, so no route is attempted.
        if (nav.Mover == null)
        {
            error = "navigator not live-wired (no mover)";
            return false;
        }

        bool started;
        try
        {
            started = nav.ApproachTo(new Point3(x, y, z), arrivalRadius);
        }
        catch (Exception ex)
        {
            error = ex.GetType().Name + ": " + ex.Message;
            return false;
        }
        // ApproachTo returned false without throwing; _ours stays unset.
        if (!started)
        {
            error = "navigator refused the route (no position?)";
            return false;
        }
        _ours = true;
        return true;
    }

    public DruidApproachState Poll(out string? detail)
    {
        detail = null;
        var nav = SafeNav();
        var travel = nav?.Travel;
        if (nav == null || travel == null)
        {
            _ours = false;
            detail = "navigator unavailable";
            return DruidApproachState.GaveUp;
        }
        if (travel.Arrived)
        {
            _ours = false;
            return DruidApproachState.Arrived;
        }
        // Still travelling: _ours stays set so Cancel can stop this route.
        if (travel.Active)
            return DruidApproachState.Moving;

        _ours = false;
        // Example: Status "Stopped" with FailReason "stuck" gives "Stopped/stuck"; an empty
        // FailReason gives just the status.
        string status = string.IsNullOrEmpty(travel.FailReason) ? travel.Status : travel.Status + "/" + travel.FailReason;
        detail = $"navigator stopped ({status}, best {travel.BestDistance:0.0}m)";
        return DruidApproachState.GaveUp;
    }

    public void Cancel()
    {
        // Routes started by others, or already finished ones, are left alone.
        if (!_ours) return;
        _ours = false;
        try { SafeNav()?.Stop(); }
        catch { }
    }

    private BradetroNavigator? SafeNav()
    {
        try { return _navigator?.Invoke(); }
        catch { return null; }
    }
}
