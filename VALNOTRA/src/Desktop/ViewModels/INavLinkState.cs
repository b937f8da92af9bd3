using System.ComponentModel;
using VALNOTRA.Desktop.RemoteLink;

namespace VALNOTRA.Desktop.ViewModels;

/// The navigation footer's link chip: its state, text and tooltip.
public interface INavLinkState : INotifyPropertyChanged
{
    /// <summary>
    /// Each property needs its own change notification for bound views to refresh.
    /// </summary>
    LinkChipState LinkState { get; }
    string LinkText { get; }
    string LinkTip { get; }
}
