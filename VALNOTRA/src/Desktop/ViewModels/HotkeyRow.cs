/*
 * Wraps a hotkey bind for the view, reading key, name and command straight from it, with status
 * text and kind that change only through Refresh. Setting IsOn hands the change to the owning view
 * model without waiting, and Refresh re-raises IsOn so the toggle rereads Bind.Enabled.
 */
using VALNOTRA.Desktop.Mvvm;
using VALNOTRA.Desktop.Services;

namespace VALNOTRA.Desktop.ViewModels;

/// <summary>One row of the hotkey management page: a bind plus its live status,
/// updated through <see cref="Refresh"/>.
/// </summary>
public sealed class HotkeyRow : ObservableBase
{
    private readonly BindManagerViewModel _owner;
    private string _statusText = "";
    /// <summary>
    /// A new row shows Off with empty text until its first Refresh.
    /// </summary>
    private HotkeyStatusKind _kind = HotkeyStatusKind.Off;

    public HotkeyRow(HotkeyBind bind, BindManagerViewModel owner)
    {
        Bind = bind;
        _owner = owner;
    }

    public HotkeyBind Bind { get; }
    public string Key => Bind.Combo;
    public string Name => Bind.Name;
    public string Command => Bind.Command;

    public string StatusText { get => _statusText; private set => Set(ref _statusText, value); }
    /// <summary>
    /// The three flags derive from _kind, so they are raised only when Set reports a change.
    /// </summary>
    public HotkeyStatusKind Kind { get => _kind; private set { if (Set(ref _kind, value)) { Raise(nameof(IsGood)); Raise(nameof(IsWarn)); Raise(nameof(IsOff)); } } }
    public bool IsGood => _kind == HotkeyStatusKind.Good;
    public bool IsWarn => _kind == HotkeyStatusKind.Warn;
    public bool IsOff => _kind == HotkeyStatusKind.Off;

    /// <summary>Toggles whether this bind is enabled.</summary>
    public bool IsOn
    {
        get => Bind.Enabled;
        // The task is discarded, so the getter keeps returning the old Bind.Enabled until it
        // changes; assigning the current value does nothing.
        set { if (value != Bind.Enabled) _ = _owner.SetEnabledAsync(Bind, value); }
    }

    internal void Refresh((string Text, HotkeyStatusKind Kind) s)
    {
        StatusText = s.Text;
        Kind = s.Kind;
        Raise(nameof(IsOn));
    }
}
