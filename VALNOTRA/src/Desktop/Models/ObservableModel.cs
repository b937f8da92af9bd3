using System.Runtime.CompilerServices;

namespace VALNOTRA.Desktop.Models;

/// <summary>
/// Minimal INotifyPropertyChanged base — these models are just typed value holders
/// the UI reads back after a refresh.
/// </summary>
public abstract class ObservableModel : System.ComponentModel.INotifyPropertyChanged
{
  public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

  protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string name = null)
  {
    if (System.Collections.Generic.EqualityComparer<T>.Default.Equals(field, value)) return false;
    field = value;
    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
    return true;
  }
}
