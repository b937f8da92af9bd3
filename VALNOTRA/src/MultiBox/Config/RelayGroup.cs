namespace VALNOTRA.MultiBox.Config;

/// <summary>A fan-out target set: the sessions a group's input goes to.</summary>
public sealed class RelayGroup
{
    public RelayGroup() { }
    public RelayGroup(string name) => Name = name;

    public string? Name { get; set; }
    public List<string> Members { get; } = new();
}

/// <summary>A saved Action-Pool target roster, by name.</summary>
public sealed class ActionTargetPoolSetting
{
    public ActionTargetPoolSetting(string name, string value)
    {
        Name = name;
        Value = value;
    }

    public string Name { get; set; }
    public string Value { get; set; }
}
