/*
 * Holds one command row with its label, hint and pinned flag. Setting IsPinned to a new value
 * raises a change notification and then reports the row and value through the callback, while
 * Reset updates the flag and the bindings without calling it.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using VALNOTRA.Desktop.Localization;
using VALNOTRA.Desktop.Services;

namespace VALNOTRA.Desktop.ViewModels;

/// <summary>
/// One toggleable command row: label + a hint, and a callback that reports each pin change.
/// </summary>
public sealed class PinRow(SquadCommand cmd, string label, string hint, bool pinned, Action<PinRow, bool> changed)
    : ObservableObject
{
    private readonly Action<PinRow, bool> _changed = changed;
    private bool _pinned = pinned;

    public SquadCommand Command { get; } = cmd;
    public string Label { get; } = label;
    public string Hint { get; } = hint;

    public bool IsPinned
    {
        get => _pinned;
        set
        {
            // Re-assigning the current value returns early, so the callback fires only on a real
            // change.
            if (_pinned == value) return;
            _pinned = value;
            OnPropertyChanged();
            _changed(this, value);
        }
    }

    internal void Reset(bool v) { _pinned = v; OnPropertyChanged(nameof(IsPinned)); }
}
