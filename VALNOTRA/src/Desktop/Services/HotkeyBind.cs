namespace VALNOTRA.Desktop.Services;

/// <summary>One hotkey bind: pressing <see cref="Combo"/> in a client runs <see cref="Command"/>.</summary>
public sealed class HotkeyBind
{
    public string Name { get; set; } = "";
    public string Combo { get; set; } = "";
    public string Command { get; set; } = "";
    public bool Enabled { get; set; } = true;

    public HotkeyBind Clone() => (HotkeyBind)MemberwiseClone();
}
