using VALNOTRA.MultiBox.Windows;
using VALNOTRA.Desktop.Localization;
using VALNOTRA.Desktop.Models;
using VALNOTRA.Desktop.Services;

namespace VALNOTRA.Desktop.ViewModels;

/// <summary>
/// Read-only outcome of <see cref="TeamLayoutApply.Apply"/>: how many clients were moved, how many members had no
/// window or no slot, and the per-window placements.
/// </summary>
public sealed class LayoutApplyResult
{
    /// <summary>Every computed placement (see <see cref="VALNOTRA.MultiBox.Windows.LayoutApplier.ApplyByIndex"/>) — `Moved == false` when a window was already sitting on its slot.</summary>
    public IReadOnlyList<WindowPlacement> Placements { get; init; } = Array.Empty<WindowPlacement>();

    /// <summary>How many windows actually changed position/size this pass.</summary>
    public int Positioned => Placements.Count(p => p.Moved);

    /// <summary>Squad members with no running window we could match — their region is simply left empty.</summary>
    public int MissingWindows { get; init; }

    /// <summary>Squad members beyond the layout's slot count — nothing to place them into, left where they are.</summary>
    public int ExtraMembers { get; init; }

    /// <summary>The layout's slot count.</summary>
    public int SlotCount { get; init; }

    /// <summary>How many windows got their saved per-slot <see cref="LayoutSlot.Style"/> applied this pass (always 0 when no styler was supplied). A failed call still counts the window as positioned.</summary>
    public int Styled { get; init; }

    /// <summary>How many z-order calls (<see cref="IWindowStyler.BringToTop"/>) succeeded this pass (0 when no styler was supplied).</summary>
    public int ZOrdered { get; init; }

    /// <summary>A ready-to-display one-line summary (positioned count, members without a window, members beyond the slots, styles applied).</summary>
    public string Summary { get; init; } = "";
}

/// <summary>
/// Applies a saved layout to a squad: matches each member to a live window handle and positions the windows
/// per the layout, optionally styling and z-ordering them.
/// </summary>
public static class TeamLayoutApply
{
    /// <summary>
    /// Maps each squad member (in team order) to a live window handle, or <see cref="IntPtr.Zero"/> when no
    /// running client matches — a character name wins over the account, and once a session is
    /// claimed for a member it can't be claimed again (two members sharing an account never resolve to the
    /// same window).
    /// </summary>
    public static IReadOnlyList<nint> ResolveTeamHandles(Team team, IReadOnlyList<LiveSessionRef> sessions)
    {
        ArgumentNullException.ThrowIfNull(team);
        ArgumentNullException.ThrowIfNull(sessions);

        // A session claimed by an earlier member is skipped by both lookups, so two members
        // sharing an account resolve to different windows, taken in session order.
        var used = new HashSet<LiveSessionRef>();
        // One entry per member in team order, so entry i is what the applier places into slot i.
        var handles = new List<nint>(team.Members.Count);
        foreach (var member in team.Members)
        {
            LiveSessionRef? match = null;
            if (!string.IsNullOrWhiteSpace(member.CharacterName))
            {
                match = sessions.FirstOrDefault(s => !used.Contains(s) &&
                    !string.IsNullOrWhiteSpace(s.Character) && string.Equals(s.Character, member.CharacterName, StringComparison.OrdinalIgnoreCase));
            }
            // The account is only a fallback when the character name is blank or found no
            // unclaimed session.
            if (match is null && !string.IsNullOrWhiteSpace(member.AccountName))
            {
                match = sessions.FirstOrDefault(s => !used.Contains(s) &&
                    string.Equals(s.Account, member.AccountName, StringComparison.OrdinalIgnoreCase));
            }
            // The Zero placeholder keeps later members on their own slot index instead of shifting
            // them up one.
            if (match is null) { handles.Add(IntPtr.Zero); continue; }
            used.Add(match);
            handles.Add(match.Hwnd);
        }
        return handles;
    }

    /// <summary>The saved slot at <paramref name="index"/>, or null when the index is out of range.</summary>
    private static LayoutSlot? SlotAt(SavedLayout layout, int index)
        => index >= 0 && index < layout.Slots.Count ? layout.Slots[index] : null;

    /// <summary>
    /// Resolves → applies (position) → styles (when a styler is supplied) → z-orders. Members with no running
    /// window are skipped (not an error).
    /// </summary>
    public static LayoutApplyResult Apply(Team team, SavedLayout layout, IReadOnlyList<LiveSessionRef> sessions,
        IWindowMover mover, (int X, int Y, int Width, int Height) workArea, IWindowStyler? styler = null, Func<string, string>? text = null)
    {
        ArgumentNullException.ThrowIfNull(team);
        ArgumentNullException.ThrowIfNull(sessions);
        // The full member count is passed separately so members past the layout's slots can be
        // reported as extras.
        return ApplyToHandles(team.Name, team.Members.Count, layout, ResolveTeamHandles(team, sessions), mover, workArea, styler, text);
    }

    /// <summary>
    /// Handle-first core of <see cref="Apply"/>: positions by given handles (in <paramref name="teamName"/>'s
    /// roster order) instead of resolving them from live-session metadata. An <see cref="IntPtr.Zero"/> handle is a
    /// missing member; <paramref name="memberCount"/> is the squad's full size so members past the layout's slots
    /// are counted as left-untouched extras.
    /// </summary>
    public static LayoutApplyResult ApplyToHandles(string teamName, int memberCount, SavedLayout layout,
        IReadOnlyList<nint> handles, IWindowMover mover, (int X, int Y, int Width, int Height) workArea,
        IWindowStyler? styler = null, Func<string, string>? text = null)
    {
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentNullException.ThrowIfNull(handles);
        ArgumentNullException.ThrowIfNull(mover);

        // Slot geometry is resolved against the given work area, so the same saved layout fits
        // whichever screen area is passed.
        var windowLayout = layout.ToWindowLayout(workArea);
        IReadOnlyList<WindowPlacement> placements = new LayoutApplier(mover).ApplyByIndex(windowLayout, handles);

        // This counts every Zero handle, including those of members beyond the slots.
        int missing = handles.Count(h => h == IntPtr.Zero);
        // Example: 6 members on a 4-slot layout give 2 extras; 3 members give 0, never a negative.
        int extra = Math.Max(0, memberCount - windowLayout.Slots.Count);
        // Windows already sitting on their slot are not counted here.
        int positioned = placements.Count(p => p.Moved);

        // Styling is decorative: a failed call leaves the window counted as positioned; styling is a separate tally.
        int styled = 0;
        int zOrdered = 0;
        if (styler is not null)
        {
            // Only moved windows are styled and raised; a window already in place is left alone.
            // The list is materialised once so both loops see the same set.
            var movedPlacements = placements.Where(p => p.Moved).ToList();
            foreach (var p in movedPlacements)
            {
                var slot = SlotAt(layout, p.Slot.Index);
                // Arranged needs no style call, and a slot index with no saved slot is skipped.
                if (slot is null || slot.Style is LayoutWindowStyle.Normal) continue;
                if (styler.ApplyStyle(p.Hwnd, slot.Style, p.Bounds)) styled++;
            }
            // Bring the moved windows to the top in their slots' z-order, after all styling.
            foreach (var p in movedPlacements.OrderBy(p => SlotAt(layout, p.Slot.Index)?.ZOrder ?? 0).ThenBy(p => p.Slot.Index))
                if (styler.BringToTop(p.Hwnd)) zOrdered++;
        }
        // Optional clauses appear only when their count is above zero. Example: "Applied layout
        // 'Grid' to squad 'A': 3 window(s) positioned; 1 member(s) had no running window (region
        // left empty)."
        string summary = LocFormat.Text(text, "Lay_AppliedFmt", "Applied layout '{0}' to squad '{1}': {2} window(s) positioned", layout.Name, teamName, positioned)
            + (missing > 0 ? LocFormat.Text(text, "Lay_MissingFmt", "; {0} member(s) had no running window (region left empty)", missing) : "")
            + (extra > 0 ? LocFormat.Text(text, "Lay_ExtraFmt", "; {0} member(s) beyond the {1} region(s) left untouched", extra, windowLayout.Slots.Count) : "")
            + (styled > 0 ? LocFormat.Text(text, "Lay_StyledFmt", "; {0} window style(s) applied", styled) : "")
            + LocFormat.Text(text, "Lay_SummaryEnd", ".");
        // ZOrdered is reported here but never appears in the summary.
        return new LayoutApplyResult
        {
            Placements = placements,
            MissingWindows = missing,
            ExtraMembers = extra,
            SlotCount = windowLayout.Slots.Count,
            Styled = styled,
            ZOrdered = zOrdered,
            Summary = summary,
        };
    }
}
