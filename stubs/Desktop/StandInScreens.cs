// Stand-in for the Windows monitor list (user32 EnumDisplayMonitors) off Windows: one primary
// 1920x1080 screen.
namespace VALNOTRA.Desktop.Services;

public static class StandInScreens
{
    public static IReadOnlyList<ScreenInfo> List() => [new ScreenInfo(1, 0, 0, 1920, 1080, true)];
}
