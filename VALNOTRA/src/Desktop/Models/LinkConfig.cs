using VALNOTRA.MultiBox.Config;
using VALNOTRA.MultiBox.Input;

namespace VALNOTRA.Desktop.Models;

/// <summary>
/// The LinK runtime configuration.
/// </summary>
public sealed class LinkConfig
{
  public const string DefaultPauseKey = "scrolllock";

  /// <summary>Master switch for the relay engine.</summary>
  public bool BroadcastEnabled { get; set; }

  /// <summary>Leader pid (a live ysclassic pid, e.g. "50316"). null/empty = none.</summary>
  public string Leader { get; set; }

  /// <summary>Fan out LMB / RMB / wheel from the leader (cursor overlaid for clicks).</summary>
  public bool BroadcastClicks { get; set; }

  /// <summary>
  /// When true the broadcast scope is Everyone (every visible classic window)
  /// minus the leader, and any Members listed are additionally fanned out to regardless.
  /// </summary>
  public bool BroadcastToEveryone { get; set; }

  /// <summary>RelayGroups. A party is a group with Role=Party.</summary>
  public System.Collections.Generic.List<LinkGroup> Groups { get; } = new();

  /// <summary>
  /// Keymap profiles (engine <c>KeyMap</c> = header + rules). The first one is
  /// the GLOBAL default; a <c>LinkGroup.KeyMapName</c> can name another.
  /// </summary>
  public System.Collections.Generic.List<KeyMap> KeyMaps { get; } = new();

  /// <summary>Saved Action-Pool → target rosters, by name.</summary>
  public System.Collections.Generic.List<ActionTargetPoolSetting> PoolSettings { get; } = new();

  /// <summary>
  /// LLM control (default ON): a named pipe that receives control verbs.
  /// Disabling closes the pipe.
  /// </summary>
  public bool FleetRelayEnabled { get; set; } = true;

  /// <summary>The control pipe name (default YSFleetRelay).</summary>
  public string FleetRelayPipeName { get; set; } = "YSFleetRelay";

  /// <summary>Keyboard broadcast.</summary>
  public bool BroadcastKeys { get; set; } = true;

  /// <summary>Keyboard broadcast kill key. Default Scroll Lock.</summary>
  public string BroadcastPauseKey { get; set; } = DefaultPauseKey;

  /// <summary>True while broadcast is paused.</summary>
  public bool BroadcastPaused { get; set; }

  /// <summary>Compiled/global keyboard map name (e.g. "swse/inv").</summary>
  public string BroadcastKeyMapName { get; set; }
}
