using System.ComponentModel;

namespace VALNOTRA.Desktop.ViewModels;

/// The update state as the navigation area shows it.
public interface IUpdateNotice : INotifyPropertyChanged
{
    /// <summary>
    /// Changes reach the view only if PropertyChanged is raised for them.
    /// </summary>
    bool CanApply { get; }
    string StatusText { get; }
}
