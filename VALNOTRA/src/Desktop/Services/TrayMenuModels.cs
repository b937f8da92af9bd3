/*
 * Immutable records describe a named grid window layout with per-window rectangles, an account and
 * character pair, and tray menu entries that can nest child entries as submenus.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace VALNOTRA.Desktop.Services;

public sealed record LegacyTeamLayout(
    string Name,
    bool Manual,
    int Rows,
    int Cols,
    int OriginX,
    int OriginY,
    IReadOnlyList<LegacyTeamWindowRect> Windows);

public sealed record LegacyTeamWindowRect(
    string Name,
    int X,
    int Y,
    int Width,
    int Height);

public sealed record TrayCharacter(string Account, string Character);

/// <summary>
/// Omitted members yield an enabled, unchecked entry with no danger or good flag, empty arguments
/// and null Children.
/// </summary>
public sealed record TrayEntry(
    TrayEntryKind Kind,
    TrayAction Action,
    string Text,
    string Detail = "",
    bool Enabled = true,
    bool Checked = false,
    bool Danger = false,
    bool Good = false,
    string Arg = "",
    string Arg2 = "",
    IReadOnlyList<TrayEntry>? Children = null);
