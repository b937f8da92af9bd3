namespace VALNOTRA.Desktop.Services;

/// Marshal a callback onto the app's UI thread. The onboarding session probe runs
/// off-thread and must post its result to the window-bound gamut body's dispatcher
/// without <c>VALNOTRA.Desktop.Window</c> binding to WinForms — <see cref="WpfUiDispatcher"/>
/// adapts the WPF dispatcher into this seam, matching <see cref="IWindowFocuser"/>'s
/// interface-in-core / impl-in-window split.
public interface IUiDispatcher
{
    /// Post <paramref name="action"/> to the UI thread without waiting.
    void Post(Action action);
}
