using System;
using System.Collections.Generic;
using System.Linq;

namespace VALNOTRA.Desktop.Services;

// The shell-navigation knowledge as pure logic: Resolve() maps a route, including the retired
// RemoteLink page, onto the destination it means today.

/// <summary>Shell pages, route resolution and navigation planning.</summary>
public static class ShellRoutes
{
    /// <summary>The shell's tab pages.</summary>
    public static readonly IReadOnlyList<string> Pages =
        ["Launch", "ControlCenter", "Squads", "Accounts", "Layouts",
         "Linking", "InstanceController", "Notifications", "Logs", "Settings", "Onboarding"];

    /// <summary>Detail pages routed into rather than tab targets.</summary>
    public static readonly IReadOnlyList<string> Pushed = ["SquadEdit"];

    // ----- decisions the call sites can act on -----

    /// <summary>How a move should be executed once resolved.</summary>
    public enum NavPlan
    {
        /// <summary>Plain navigation to the resolved route.</summary>
        Navigate,
        /// <summary>The target is a Settings section and the user is already on Settings: select the section in place.</summary>
        ShowSectionInPlace,
    }

    /// <summary>The Settings section that holds the former RemoteLink page.</summary>
    public const string SectionRemote = "remote";

    /// <summary>The retired RemoteLink page's route.</summary>
    public const string RemoteLink = "RemoteLink";

    /// <summary>The route the setup guide and the health fix name for the game location, which
    /// Settings' general section holds.</summary>
    public const string Advanced = "Advanced";

    /// <summary>
    /// Decides how to execute a move: a known route that resolves to a Settings section, while
    /// the current location is Settings, swaps the section in place; everything else navigates.
    /// </summary>
    /// <remarks>
    /// <para>The current location is compared with trailing "/" trimmed, as either
    /// "//Settings" or "Settings".</para>
    /// </remarks>
    public static NavPlan Plan(string? currentLocation, string route)
        // Only RESOLVED section targets plan a section swap. "..", unknown routes, and plain
        // page targets from Settings take the old Navigate path unchanged.
        => Resolve(route).SettingsSection is not null && IsKnown(route)
           && currentLocation is { Length: > 0 }
            && currentLocation.TrimEnd('/') is "//Settings" or "Settings"
            ? NavPlan.ShowSectionInPlace
            : NavPlan.Navigate;

    /// <summary>
    /// Map a route used by the shell navigator onto the destination the route actually means today:
    /// </summary>
    /// <remarks>
    /// <para>"RemoteLink" and "//RemoteLink" resolve to "//Settings" with the
    /// <see cref="SectionRemote"/> section, "Advanced" to "//Settings" with the general section; a
    /// bare page name resolves to "//" + name.</para>
    /// <para>".." (back a page) and anything unknown pass through unchanged.</para>
    /// </remarks>
    public static ShellTarget Resolve(string route)
    {
        // The retired page maps, in bare or "//" form, to Settings with the remote section. The
        // match is exact and case-sensitive.
        if (route == RemoteLink || route == "//RemoteLink")
            return new("//Settings", SectionRemote);
        if (route == Advanced)
            return new("//Settings", "general");

        // Only a bare tab name gains the "//" prefix. "//Launch" falls through unchanged, and
        // "launch" is not a tab.
        foreach (var p in Pages)
            if (route == p)
                return new("//" + p, null);

        // "..", pushed pages such as "SquadEdit", and unknown routes all come back as given.
        return new(route, null);
    }

    /// <summary>
    /// Whether a route names a destination (a tab page, a pushed page, RemoteLink or Advanced).
    /// ".." also counts as known; empty and anything else return false.
    /// </summary>
    public static bool IsKnown(string route)
    {
        // The resolved route is judged, so "RemoteLink" counts as known through "//Settings".
        var resolved = Resolve(route).Route;
        if (resolved == "..")
            return true;
        // "//X" is known only when X is a tab page, so "//SquadEdit" is not.
        if (resolved.StartsWith("//", StringComparison.Ordinal))
            return Pages.Contains(resolved[2..], StringComparer.Ordinal);
        // Bare names left over here can only be pushed pages. An empty route returns false.
        return Pushed.Contains(resolved, StringComparer.Ordinal);
    }
}

/// <summary>
/// The one target Go-to-settings can honour. <see cref="Route"/> is shell semantics: "//Page"
/// = a real tab in the single shell, ".." = back out of a pushed page.
/// <see cref="SettingsSection"/> rides alongside when the destination lives under the
/// consolidated Settings page, so the click lands on the right section.
/// </summary>
public readonly record struct ShellTarget(string Route,
    string? SettingsSection /* set when the destination is a Settings subsection */);
