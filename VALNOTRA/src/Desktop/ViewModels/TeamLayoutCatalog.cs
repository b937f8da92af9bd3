using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using VALNOTRA.Desktop.Models;
using VALNOTRA.Desktop.Services;

namespace VALNOTRA.Desktop.ViewModels;

/// <summary>
/// One-click layout generation for squads (named "Grid N" / "Primary large N" per member count) plus the migration of the
/// retired per-squad rectangles into the shared <see cref="SavedLayout"/> catalog.
/// </summary>
public static class TeamLayoutCatalog
{
    /// <summary>Quick-grid presets: one screen split evenly into Rows x Cols cells.</summary>
    public static IReadOnlyList<QuickGrid> QuickGrids { get; } =
    [
        new QuickGrid("Grid 1x2 (side by side)", 1, 2),
        new QuickGrid("Grid 2x1 (stacked)", 2, 1),
        new QuickGrid("Grid 2x2 (quad)", 2, 2),
        new QuickGrid("Grid 1x3", 1, 3),
        new QuickGrid("Grid 3x1", 3, 1),
    ];

    /// <summary>A named rows x cols cell split of one screen.</summary>
    public sealed record QuickGrid(string Name, int Rows, int Cols);

    /// <summary>
    /// An equal rows x cols grid layout: "Grid 2x1" =
    /// 2 rows x 1 column, "Grid 1x2" = 1 row x 2 columns. Rows/Cols are each clamped to at
    /// least 1.
    /// </summary>
    public static SavedLayout GridLayout(string name, int rows, int cols)
        => LayoutGenerators.Grid(System.Math.Max(1, rows) * System.Math.Max(1, cols),
                                 System.Math.Max(1, cols), name);

    /// <summary>Adds <paramref name="candidate"/> unless a catalog layout already has its name
    /// (<see cref="LayoutStore.FindLayout"/>): the catalog copy always wins, so a generated
    /// layout never overwrites a same-named catalog layout. Returns the resulting catalog layout
    /// (the existing one on a clash).</summary>
    public static SavedLayout FindOrAdd(LayoutStore store, SavedLayout candidate)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(candidate);
        // Lookup is by name only, with FindLayout's matching rules; on a hit the candidate's slots
        // are dropped and the existing layout is returned unchanged.
        SavedLayout? existing = store.FindLayout(candidate.Name);
        if (existing is not null) return existing;
        store.AddLayout(candidate);
        return candidate;
    }

    /// <summary>The canonical generated name: "Primary large {members}". Members are clamped
    /// to at least 1.</summary>
    public static string PrimaryLargeName(int members) => $"Primary large {System.Math.Max(1, members)}";

    /// <summary>The canonical generated name: "Grid {members}" — one window per member.
    /// Members are clamped to at least 1.</summary>
    public static string GridName(int members) => $"Grid {System.Math.Max(1, members)}";

    /// <summary>Whether a catalog layout name is a generated "Primary large N" name.</summary>
    public static bool IsPrimaryLargeName(string? n) => n is not null && Regex.IsMatch(n, @"^Primary large \d+$");

    /// <summary>Whether a catalog layout name is a generated "Grid N" name.</summary>
    public static bool IsGridName(string? n) => n is not null && Regex.IsMatch(n, @"^Grid \d+$");

    /// <summary>The one-click "Primary large" generator: one <see cref="PrimaryLargeName">named</see>
    /// "main plus column" layout (a 0.7 main share, a column of
    /// <paramref name="members"/> - 1 windows, at least 1) added to the catalog once.</summary>
    public static SavedLayout EnsurePrimaryLarge(LayoutStore store, int members)
        => FindOrAdd(store, LayoutGenerators.MainPlusColumn(System.Math.Max(1, members - 1), 0.7, PrimaryLargeName(members)));

    /// <summary>The one-click Grid generator: one <see cref="GridName">named</see>
    /// grid of <paramref name="members"/> cells (at least 1) with the generator's default
    /// column count, added to the catalog once.</summary>
    public static SavedLayout EnsureSizedGrid(LayoutStore store, int members)
        => FindOrAdd(store, LayoutGenerators.Grid(System.Math.Max(1, members), name: GridName(members)));

    /// <summary>
    /// Quick-grid "one screen split into a Rows x Cols equal cell grid": one named
    /// <see cref="GridLayout"/> added to the catalog once (<see cref="FindOrAdd"/>).
    /// </summary>
    public static SavedLayout EnsureQuickGrid(LayoutStore store, QuickGrid grid)
        => FindOrAdd(store, GridLayout(grid.Name, grid.Rows, grid.Cols));

    /// <summary>
    /// Converts every squad's retired per-squad rectangle into a shared catalog layout and
    /// re-links the squad to it: an existing catalog layout of the same name
    /// (<see cref="FindOrAdd"/>) or a new one — a non-manual legacy layout becomes a
    /// Rows x Cols grid and a manual one a layout whose slots are the window rects as
    /// fractions of the work area.
    /// </summary>
    /// <param name="teams">The squad store.</param>
    /// <param name="layouts">The catalog the converted layouts are added to.</param>
    /// <param name="workArea">Screen rect the coordinates were recorded against; default 1920x1080 at 0,0.</param>
    /// <returns>How many squads had a pending rectangle.</returns>
    public static int Migrate(TeamStore teams, LayoutStore layouts,
        (int x, int y, int width, int height)? workArea = null)
    {
        ArgumentNullException.ThrowIfNull(teams);
        ArgumentNullException.ThrowIfNull(layouts);
        (int x, int y, int width, int height) wa = workArea ?? (0, 0, 1920, 1080);
        // Materialized up front: the loop resolves entries on the same store, and the returned
        // count is the number pending at the start.
        var pending = teams.PendingLegacyLayouts.ToList();
        foreach ((Team team, LegacyTeamLayout legacy) in pending)
        {
            SavedLayout converted = ToSavedLayout(legacy, wa);
            // Squads whose legacy layouts share a name all end up linked to the first converted
            // one; later conversions of that name are discarded.
            SavedLayout layout = FindOrAdd(layouts, converted);
            teams.ResolveLegacyLayout(team, layout.Name);
        }

        return pending.Count;
    }

    /// <summary>Converts one retired rectangle into a (not yet added) catalog layout:
    /// a non-manual one becomes a grid named after it or "Grid {rows}x{cols}";
    /// a manual one a layout carrying the pixel rects as work-area fractions.</summary>
    private static SavedLayout ToSavedLayout(LegacyTeamLayout l, (int x, int y, int width, int height) wa)
    {
        // A blank name falls back to a generated one, never to an empty catalog name.
        string? preferred = string.IsNullOrWhiteSpace(l.Name) ? null : l.Name;

        if (!l.Manual)
        {
            // The name uses the clamped values, so Rows 0, Cols 2 gives "Grid 1x2"; GridLayout
            // applies the same clamp to the cells.
            return GridLayout(preferred ?? $"Grid {System.Math.Max(1, l.Rows)}x{System.Math.Max(1, l.Cols)}",
                              l.Rows, l.Cols);
        }

        // Every unnamed manual layout is named "Layout", so after the first one FindOrAdd links
        // the rest to that same entry.
        var layout = new SavedLayout { Name = preferred ?? "Layout" };
        // At least 1 keeps a zero-size work area from dividing by zero, and double makes the
        // division fractional. With a work area of (1920, 0, 1920, 1080), a rect at X 2880 with
        // width 960 becomes X 0.5, width 0.5.
        double sw = System.Math.Max(1, wa.width);
        double sh = System.Math.Max(1, wa.height);
        // Fractions are not clamped, so a rect outside the work area gives values below 0 or above
        // 1. No windows gives a layout with no slots.
        foreach (LegacyTeamWindowRect r in l.Windows)
        {
            layout.Slots.Add(new LayoutSlot
            {
                Name = r.Name,
                X = (r.X - wa.x) / sw,
                Y = (r.Y - wa.y) / sh,
                Width = r.Width / sw,
                Height = r.Height / sh,
            });
        }

        return layout;
    }
}
