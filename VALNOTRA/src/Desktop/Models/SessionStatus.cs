using System.ComponentModel;

namespace VALNOTRA.Desktop.Models;

/// <summary>
/// Observable live view of one injected client — the single, bindable/indexable
/// source of truth for a session's state. The engine writes it from
/// its timer thread; hosts just subscribe and read.
///
/// Thread-safety: writes happen on the monitor's timer thread (off the UI thread
/// in production); <see cref="PropertyChangedEventArgs"/> are raised on that same
/// thread. Consumers that touch controls must marshal.
/// </summary>
public sealed class SessionStatus : System.ComponentModel.INotifyPropertyChanged
{
  public SessionStatus(int pid) => Pid = pid;

  public int Pid { get; }

  private SessionState _state;
  /// <summary>The discrete lifecycle state. This is the one field every UI reads.</summary>
  public SessionState State { get => _state; private set => Set(ref _state, value); }

  private string _name = "";
  public string Name { get => _name; private set => Set(ref _name, value); }

  private string _zone = "";
  public string Zone { get => _zone; private set => Set(ref _zone, value); }

  private int _health, _maxHealth;
  public int Health { get => _health; private set => Set(ref _health, value); }
  public int MaxHealth { get => _maxHealth; private set => Set(ref _maxHealth, value); }

  private int _power, _maxPower;
  public int Power { get => _power; private set => Set(ref _power, value); }
  public int MaxPower { get => _maxPower; private set => Set(ref _maxPower, value); }

  private int _level;
  public int Level { get => _level; private set => Set(ref _level, value); }

  private int _actorCount;
  public int ActorCount { get => _actorCount; private set => Set(ref _actorCount, value); }

  private System.DateTime _lastPollUtc;
  /// <summary>UTC time of the last poll.</summary>
  public System.DateTime LastPollUtc { get => _lastPollUtc; private set => Set(ref _lastPollUtc, value); }

  // ─── derived (no extra observable state) ──────────────
  public bool Dead => _state == SessionState.Dead;
  public bool Disconnected => _state == SessionState.Disconnected;
  public bool Stale => _state == SessionState.Stale;

  private StatusDiagnostics _diagnostics = StatusDiagnostics.None;
  /// <summary>The diagnostic bag from the last poll.</summary>
  public StatusDiagnostics Diagnostics { get => _diagnostics; private set => Set(ref _diagnostics, value); }

  private bool _vitalsUnknown;
  /// <summary>
  /// True when the payload could not report hp — distinct from a genuine 0/0.
  /// UI should render "…" not "0/0".
  /// </summary>
  public bool VitalsUnknown { get => _vitalsUnknown; private set => Set(ref _vitalsUnknown, value); }

  private SessionPerf _perf;
  /// <summary>
  /// The client's live frame-rate figures from the PERF verb. Null until
  /// the first poll; <see cref="Perf"/>.Available false when the client could not
  /// answer. Read runtime only — nothing persists it.
  /// </summary>
  public SessionPerf Perf { get => _perf; private set => Set(ref _perf, value); }

  /// <summary>True when injected and able to service a request (Stale / Connected / InWorld / Populated).</summary>
  public bool Alive => _state == SessionState.Stale || _state == SessionState.Connected || _state == SessionState.InWorld || _state == SessionState.Populated;
  /// <summary>True once the client reports it is past login.</summary>
  public bool InWorld => _state == SessionState.InWorld || _state == SessionState.Populated;
  /// <summary>True once the client reports an actor is populated.</summary>
  public bool Populated => _state == SessionState.Populated;
  /// <summary>0–100 health percent, clamped.</summary>
  public double HealthPercent => _maxHealth > 0 ? System.Math.Clamp(100.0 * _health / _maxHealth, 0, 100) : 0;
  public double PowerPercent => _maxPower > 0 ? System.Math.Clamp(100.0 * _power / _maxPower, 0, 100) : 0;

  /// <summary>A short human label for grids/rows.</summary>
  public string Display => _state switch
  {
    SessionState.Dead => $"[{Pid}] dead (process gone)",
    SessionState.Disconnected => $"[{Pid}] disconnected (no payload)",
    SessionState.Stale => $"[{Pid}] stale payload (rebuild + re-stage)",
    SessionState.Connected => $"[{Pid}] connected - not in world",
    SessionState.InWorld => $"[{Pid}] {Name} - {Zone} - loading…",
    SessionState.Populated => _vitalsUnknown ? $"[{Pid}] {Name} - {Zone} - ... hp (L{Level})" : $"[{Pid}] {Name} - {Zone} - {Health}/{MaxHealth} hp (L{Level})",
    _ => $"[{Pid}] …",
  };

  // ─── monitor write path (internal; only the engine calls these) ──
  internal void ApplyTransport(SessionState state, System.DateTime pollUtc)
  {
    State = state;
    LastPollUtc = pollUtc;
  }

  internal void ApplyStatus(SessionState state, string name, string zone,
      int health, int maxHealth, int power, int maxPower, int level, int actorCount, System.DateTime pollUtc)
  {
    State = state;
    Name = name ?? "";
    Zone = zone ?? "";
    Health = health;
    MaxHealth = maxHealth;
    Power = power;
    MaxPower = maxPower;
    Level = level;
    ActorCount = actorCount;
    LastPollUtc = pollUtc;
  }

  internal void ApplyDiagnostics(StatusDiagnostics diagnostics)
  {
    Diagnostics = diagnostics ?? StatusDiagnostics.None;
    VitalsUnknown = Diagnostics.VitalsUnknown;
  }

  internal void ApplyPerf(SessionPerf perf) => Perf = perf;

  public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
  private void Raise(string name) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
  private void Set<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string name = null)
  {
    if (System.Collections.Generic.EqualityComparer<T>.Default.Equals(field, value)) return;
    field = value;
    Raise(name);
    if (name == nameof(State))
    {
      Raise(nameof(Dead)); Raise(nameof(Disconnected)); Raise(nameof(Stale));
      Raise(nameof(Alive)); Raise(nameof(InWorld)); Raise(nameof(Populated));
      Raise(nameof(Display));
      return;
    }
    if (name is nameof(Health) or nameof(MaxHealth) or nameof(VitalsUnknown))
    { Raise(nameof(HealthPercent)); Raise(nameof(Display)); return; }
    if (name is nameof(Power) or nameof(MaxPower)) { Raise(nameof(PowerPercent)); return; }
    if (name is nameof(Name) or nameof(Zone) or nameof(Level)) { Raise(nameof(Display)); return; }
  }
}
