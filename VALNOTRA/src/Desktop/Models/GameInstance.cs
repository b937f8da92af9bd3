/*
 * Observable record of one launched game client process. Process id, name and start time are fixed
 * at construction, while account, character, team and status can change later; each of their
 * setters raises a change for itself and for Display, which combines them into the single label a
 * list shows.
 */
using System.ComponentModel;

namespace VALNOTRA.Desktop.Models;

public sealed class GameInstance : INotifyPropertyChanged
{
    public uint Pid { get; init; }
    public string Name { get; init; } = "";
    public DateTime StartedUtc { get; init; } = DateTime.UtcNow;

    private string _status = "launched";
    private string? _account;
    private string? _character;
    private string? _team;

    /// <summary>The account this client was launched for.</summary>
    public string? Account
    {
        get => _account;
        // The equality check skips both events when the value is unchanged; Display is raised too
        // because it has no setter of its own to notify.
        set { if (_account != value) { _account = value; OnPropertyChanged(nameof(Account)); OnPropertyChanged(nameof(Display)); } }
    }

    /// <summary>The in-game character once known, or null - then the list shows the instance name.</summary>
    public string? Character
    {
        get => _character;
        set { if (_character != value) { _character = value; OnPropertyChanged(nameof(Character)); OnPropertyChanged(nameof(Display)); } }
    }

    public string? Team
    {
        get => _team;
        set { if (_team != value) { _team = value; OnPropertyChanged(nameof(Team)); OnPropertyChanged(nameof(Display)); } }
    }

    public string Status
    {
        get => _status;
        set { if (_status != value) { _status = value; OnPropertyChanged(nameof(Status)); OnPropertyChanged(nameof(Display)); } }
    }

    /// <summary>
    /// Worked example: Pid 1234, Name "client", no character gives "[1234] client - launched"; with
    /// Character "Aria" and Team "A" it gives "[1234] Aria (A) - launched". Team is shown only
    /// alongside a character.
    /// </summary>
    public string Display => (string.IsNullOrEmpty(Character)
        ? $"[{Pid}] {Name}"
        : $"[{Pid}] {Character}" + (string.IsNullOrEmpty(Team) ? "" : " (" + Team + ")")) + " - " + Status;

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
