using System;
using System.Collections.Generic;
using System.Linq;
using VALNOTRA.Desktop.Models;
using VALNOTRA.Desktop.ViewModels;
using VALNOTRA.MultiBox.Windows;

namespace VALNOTRA.Desktop.Services;

/// <summary>The alt+tab swap: a picked game window moves into slot 1 of its team's layout.</summary>
public sealed class SlotSwapEngine
{
    private readonly TeamStore _teams;
    private readonly LayoutStore _layouts;
    private readonly IWindowMover _mover;
    private readonly IForegroundSource _foreground;
    private readonly Func<IReadOnlyList<LiveSessionRef>> _sessions;
    private readonly Func<IReadOnlyList<ScreenInfo>> _screens;

    /// <summary>How long a foreground change must be stable before it counts as a user pick.</summary>
    public TimeSpan Debounce { get; init; } = TimeSpan.FromMilliseconds(350);

    /// <summary>The quiet time after a placement, for its own events to settle.</summary>
    public TimeSpan Cooldown { get; init; } = TimeSpan.FromMilliseconds(900);

    private nint _candidate;
    private DateTime _candidateSince;

    /// <summary>Last committed order per team; a member close and restart must not shuffle the roster.</summary>
    private readonly Dictionary<string, List<nint>> _order =
        new(StringComparer.OrdinalIgnoreCase);

    private DateTime _quietUntil = DateTime.MinValue;

    public SlotSwapEngine(TeamStore teams, LayoutStore layouts, IWindowMover mover, IForegroundSource foreground,
        Func<IReadOnlyList<LiveSessionRef>> sessions, Func<IReadOnlyList<ScreenInfo>> screens)
    {
        _teams = teams;
        _layouts = layouts;
        _mover = mover;
        _foreground = foreground;
        _sessions = sessions;
        _screens = screens;
    }

    /// <summary>One poll; 1 when a swap happened this tick, else 0.</summary>
    public int Tick(DateTime now)
    {
        nint fg = _foreground.Foreground();
        // With no foreground window the candidate resets, so any window must be stable again from
        // scratch.
        if (fg == IntPtr.Zero) { _candidate = IntPtr.Zero; return 0; }
        // A new window starts the debounce clock and never swaps on this tick.
        if (fg != _candidate) { _candidate = fg; _candidateSince = now; return 0; }
        if (now - _candidateSince < Debounce || now < _quietUntil) return 0;

        IReadOnlyList<LiveSessionRef> sessions;
        // If the session source fails, this tick is skipped rather than thrown.
        try { sessions = _sessions(); } catch { return 0; }
        if (!sessions.Any(s => s.Hwnd == fg)) return 0; // only our own game windows count

        foreach (Team team in _teams.Teams)
        {
            if (string.IsNullOrWhiteSpace(team.LayoutName)) continue;
            SavedLayout? layout = _layouts.FindLayout(team.LayoutName!);
            if (layout is null || !layout.SwapIntoSlot1 || layout.Slots.Count < 2) continue;

            var roster = TeamLayoutApply.ResolveTeamHandles(team, sessions).ToList(); // slot order
            var order = Reconcile(team.Name, roster);
            int from = order.IndexOf(fg);
            // -1 means the window is not on this team, and 0 means it is already primary. An index
            // past the slot count has no slot to leave.
            if (from <= 0 || from >= layout.Slots.Count) continue; // already slot 1 / not swappable

            // Only index 0 and from get a handle. The other entries stay zero.
            var targets = new nint[layout.Slots.Count];
            targets[0] = fg;
            // If slot 1 was empty, nothing moves into the picked window's old slot.
            if (order[0] != IntPtr.Zero) targets[from] = order[0]; // displaced primary takes its slot
            var wl = layout.ToWindowLayout(ScreenCatalog.WorkAreaFor(_screens(), layout.Screen));
            new LayoutApplier(_mover).ApplyByIndex(wl, targets);

            // order is the list held in _order, so these writes commit the swap for later ticks.
            order[0] = fg;
            order[from] = targets[from];
            _quietUntil = now + Cooldown;
            // Only the first team that swaps does so on a tick.
            return 1;
        }
        return 0;
    }

    /// <summary>Keep the last committed order while the roster holds the same handles.</summary>
    private List<nint> Reconcile(string team, List<nint> roster)
    {
        if (_order.TryGetValue(team, out List<nint>? prev) && prev.Count == roster.Count)
        {
            // The handles are compared as sorted sets. The same handles in any order keep the
            // committed order, and any other change resets to the resolver order.
            if (prev.OrderBy(h => h.ToInt64()).SequenceEqual(roster.OrderBy(h => h.ToInt64()))) return prev;
        }
        _order[team] = roster; // first sight or a changed roster: take the resolver order
        return roster;
    }
}
