namespace VALNOTRA.Desktop.ViewModels;

/// A source of the notice shown in the navigation area.
public interface INavNoticeSource
{
    /// <summary>
    /// Changed has no arguments, so handlers must re-read Current.
    /// </summary>
    NavNoticeKind Kind { get; }
    NavNotice Current { get; }
    event Action Changed;
    void Listen(bool on);
}
