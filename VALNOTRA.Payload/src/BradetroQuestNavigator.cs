/* --- Quest service adapters ---------------------------------------------*/
using YS.Nav;

namespace VALNOTRA.Payload;

/// the quest service's <see cref="VALNOTRA.Quest.IQuestNavigator"/> over the existing Bradetro navigator;
/// no new movement code.

internal sealed class BradetroQuestNavigator : VALNOTRA.Quest.IQuestNavigator {
    /// <summary>
    /// Either dependency may be null; members then do nothing or report a default.
    /// </summary>
    private readonly VALNOTRA.Bradetro.Nav.BradetroNavigator _nav;
    private readonly YS.EQ2.Data.IGameDataProvider _provider;
    public BradetroQuestNavigator(VALNOTRA.Bradetro.Nav.BradetroNavigator nav, YS.EQ2.Data.IGameDataProvider provider) {
        _nav = nav; _provider = provider;
    }
    public void MoveTo(Point3 destination) => _nav?.TravelTo(destination, 0f);
    public void Stop() => _nav?.Stop();
    /// <summary>
    /// False when there is no navigator, no travel, or travel has arrived.
    /// </summary>
    public bool IsMoving => _nav?.Travel is { Active: true, Arrived: false };
    public Point3 CurrentLocation {
        // With no character available the location is the default point.
        get { var c = _provider?.GetCharacter(); return c == null ? default : new(c.X, c.Y, c.Z); }
    }
}
