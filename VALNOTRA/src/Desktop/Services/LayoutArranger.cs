using VALNOTRA.Desktop.Localization;
using VALNOTRA.Desktop.Models;
using VALNOTRA.Desktop.ViewModels;
using VALNOTRA.MultiBox.Windows;

namespace VALNOTRA.Desktop.Services;

/// <summary>Puts running squads' windows on their saved layouts (the Layouts page's "apply to
/// running windows" and the Sessions page's "arrange").</summary>
public sealed class LayoutArranger
{
    private readonly TeamStore _teams;
    private readonly LayoutStore _layouts;
    private readonly IWindowMover _mover;
    private readonly Func<IReadOnlyList<LiveSessionRef>> _sessions;
    private readonly Func<IReadOnlyList<ScreenInfo>> _screens;
    private readonly IWindowStyler? _styler;
    private readonly Func<string, string>? _text;

    public LayoutArranger(TeamStore teams, LayoutStore layouts, IWindowMover mover,
        Func<IReadOnlyList<LiveSessionRef>> sessions, Func<IReadOnlyList<ScreenInfo>> screens,
        IWindowStyler? styler = null, Func<string, string>? text = null)
    {
        _teams = teams; _layouts = layouts; _mover = mover; _sessions = sessions; _screens = screens;
        _styler = styler; _text = text;
    }

    /// <summary>Applies <paramref name="layout"/> to every squad that uses it; one line per squad.</summary>
    public string ApplyLayout(SavedLayout layout)
    {
        var users = _teams.Teams.Where(t => string.Equals(t.LayoutName, layout.Name, StringComparison.OrdinalIgnoreCase)).ToList();
        if (users.Count == 0)
            return LocFormat.Text(_text, "Lay_NoSquadUsesFmt", "No squad uses the layout '{0}'.", layout.Name);
        var sessions = _sessions();
        return string.Join("\n", users.Select(t => Apply(t, layout, sessions)));
    }

    /// <summary>Arranges one squad on its own layout.</summary>
    public string Arrange(Team team)
    {
        var layout = string.IsNullOrWhiteSpace(team.LayoutName) ? null : _layouts.FindLayout(team.LayoutName!);
        return layout is null
            ? LocFormat.Text(_text, "Lay_SquadNoLayoutFmt", "Squad '{0}' has no saved layout.", team.Name)
            : Apply(team, layout, _sessions());
    }

    private string Apply(Team team, SavedLayout layout, IReadOnlyList<LiveSessionRef> sessions) =>
        TeamLayoutApply.Apply(team, layout, sessions, _mover, ScreenCatalog.WorkAreaFor(_screens(), layout.Screen), _styler, _text).Summary;
}
