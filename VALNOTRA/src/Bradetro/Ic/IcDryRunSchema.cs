namespace VALNOTRA.Bradetro.Ic;

/// <summary>
/// One argument a step kind accepts. The schema is one data table the dry run, the palette, the host
/// validator and the editor share.
/// </summary>
public sealed class BradetroIcArgSpec
{
    public string Name { get; init; }
    public BradetroIcArgType Type { get; init; }
    public bool Required { get; init; }
    /// <summary>The value used for a missing required arg.</summary>
    public string Default { get; init; }
    public string[] Choices { get; init; }
    public string Help { get; init; }
    /// <summary>Rides into the channel handler but no command emits it.</summary>
    public bool Informational { get; init; }
}

/// <summary>One step kind the engine may receive: arg spec, flow flag, hover text.</summary>
public sealed class BradetroIcKindSpec
{
    public string Kind { get; init; }
    public bool IsFlow { get; init; }
    public string Help { get; init; }
    public IReadOnlyList<BradetroIcArgSpec> Args { get; init; }
    /// <summary>
    /// Arg names match ignoring case. Args must be set, since Any throws on a null list.
    /// </summary>
    public bool Accepts(string arg) => Args.Any(a => string.Equals(a.Name, arg, StringComparison.OrdinalIgnoreCase));
}
