namespace VALNOTRA.Input.Binding;

/// <summary>One bound hotkey: a name, its combo and the command it runs.</summary>
public sealed class KeyBind
{
    public KeyBind(string name, KeyCombo combo, string command)
    {
        Name = name;
        Combo = combo;
        Command = command;
    }

    public string Name { get; }
    public KeyCombo Combo { get; }
    public string Command { get; }
    public bool Enabled { get; init; } = true;

    public KeyBindInfo ToInfo() => new(Name, Combo.ToString(), Enabled, Command);
}

/// <summary>A bind as plain text, for listing.</summary>
public sealed record KeyBindInfo(string Name, string Combo, bool Enabled, string Command);

/// <summary>The binds of one process, by name (case-insensitive). Binding a name again replaces it.</summary>
public sealed class BindManager
{
    private readonly Dictionary<string, KeyBind> _binds = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _gate = new();

    public KeyBind BindKey(string name, KeyCombo combo, string command)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        var bind = new KeyBind(name.Trim(), combo, command ?? "");
        lock (_gate)
        {
            _binds.Remove(bind.Name);
            _binds[bind.Name] = bind;
        }
        return bind;
    }

    /// <summary>False when nothing was bound under <paramref name="name"/>.</summary>
    public bool Unbind(string name)
    {
        lock (_gate) return name != null && _binds.Remove(name.Trim());
    }

    /// <summary>Every bind, ordered by name.</summary>
    public IReadOnlyList<KeyBind> All()
    {
        lock (_gate) return _binds.Values.OrderBy(b => b.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }
}
