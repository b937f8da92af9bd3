using VALNOTRA.Desktop.Localization;
using VALNOTRA.MultiBox.Config;

namespace VALNOTRA.Desktop.ViewModels;

/// <summary>One keyboard map as the list shows it: its name, how many keys it has and where it
/// applies.</summary>
public sealed record KeyMapRow(KeyMap Map, Func<string, string>? Text = null, string AppliesText = "")
{
    /// <summary>
    /// Exactly one key gets its own text; 0 or 3 keys use the plural format, e.g. "3 keys, …".
    /// </summary>
    public string Detail => ActionCount == 1
        ? LocFormat.Text(Text, "Km_MapDetailOneFmt", "1 key, {0}", AppliesText)
        : LocFormat.Text(Text, "Km_MapDetailFmt", "{0} keys, {1}", ActionCount, AppliesText);

    public string Name => Map.Name ?? "";
    public int ActionCount => Map.Actions.Count;
    public string CountText => ActionCount == 1
        ? LocFormat.Text(Text, "Km_OneAction", "1 action")
        : LocFormat.Text(Text, "Km_ActionsFmt", "{0} actions", ActionCount);
}

/// <summary>One action of one keyboard map: its name, its keystrokes as text and how many steps
/// it has.</summary>
public sealed record KeyMapActionRow(KeyMapAction Action, Func<string, string>? Text = null)
{
    public string Name => Action.Name ?? "";
    /// <summary>
    /// Keystrokes are separated by two spaces.
    /// </summary>
    public string Steps => string.Join("  ", Action.Keystrokes.Select(k => KeyMapsViewModel.KeystrokeText(k, Text)));
    /// <summary>
    /// Only a count of exactly 1 is singular; an action with no keystrokes reads "0 steps".
    /// </summary>
    public string CountText => Action.Keystrokes.Count == 1
        ? LocFormat.Text(Text, "Km_OneStep", "1 step")
        : LocFormat.Text(Text, "Km_StepsFmt", "{0} steps", Action.Keystrokes.Count);
}

/// <summary>One step of an action, as the editor shows it: numbered, with its key, what it
/// sends, and the labels of its move and remove buttons.</summary>
public sealed record KeyStepRow(int Index, string Number, string Key, string To,
    bool CanUp, bool CanDown, string UpLabel, string DownLabel, string RemoveLabel);
