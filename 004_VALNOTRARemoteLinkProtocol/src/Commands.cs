using System.Text.Json.Serialization;

namespace VALNOTRA.RemoteLink.Protocol;

/// <summary>
/// Sent as camelCase names; renaming a member changes its wire token.
/// </summary>
public enum CommandKind
{
    LaunchCharacter,
    LaunchSquad,
    CloseSession,
    CloseAll,
    StartBradetro,
    StopBradetro,
    SquadCommand,
    RequestBundle
}

public enum BradetroMode { Combat, Harvest, Craft }
