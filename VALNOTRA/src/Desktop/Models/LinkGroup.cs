using VALNOTRA.MultiBox.Config;
using VALNOTRA.MultiBox.Input;

namespace VALNOTRA.Desktop.Models;

/// <summary>
/// A LinkGroup = a VALNOTRA.MultiBox.Config.RelayGroup (its fan-out target selection)
/// plus a per-group policy.
/// </summary>
public sealed class LinkGroup
{
  /// <summary>The engine's fan-out target set.</summary>
  public RelayGroup Group { get; set; } = new RelayGroup();

  /// <summary>Which input classes this group's fan-out carries. Default = all.</summary>
  public BroadcastKinds Kinds { get; set; } = BroadcastKinds.All;

  public LinkGroup() { }
  public LinkGroup(string name) { Group = new RelayGroup(name); }

  /// <summary>Convenience passthrough so the list reads naturally.</summary>
  public string Name => Group.Name ?? "";

  public BroadcastPolicy To { get; set; }
  public bool ExcludeLeader { get; set; }
  public string KeyMapName { get; set; }   // null = the global default map

  public override string ToString() => $"{Name} ({Group.Members.Count})";
}
