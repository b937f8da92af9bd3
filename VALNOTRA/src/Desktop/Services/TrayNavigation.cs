using System.Collections.Generic;

namespace VALNOTRA.Desktop.Services;

/// <summary>
/// Entry defaults to null, so a result can carry a kind without any row.
/// </summary>
public readonly record struct TrayNavResult(TrayNavKind Kind, TrayEntry? Entry = null);

/// <summary>What the tray menu shows: running clients, remote state, launch targets and toggles.</summary>
public sealed record TrayMenuState(int RunningClients, bool RemoteOn, IReadOnlyList<string> Squads,
    IReadOnlyList<TrayCharacter> Characters, bool LaunchBusy, bool ToastsEnabled, bool AutoRelaunchEnabled);
