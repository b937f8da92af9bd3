using System;

namespace VALNOTRA.Desktop.Services;

/// <summary>
/// Picks how the tray menu is shown: the custom popup, or the Windows menu when
/// the switch forces it or the popup has failed once.
/// </summary>
public sealed class TrayMenuPresenter
{
    readonly Func<bool> _forceWindowsMenu;
    readonly Action _openPopup;
    readonly Action _openWindowsMenu;
    readonly Action<string> _log;

    // Set after the popup failed to open; the Windows menu is used from then on.
    bool _popupBroken;

    public TrayMenuPresenter(Func<bool> forceWindowsMenu, Action openPopup, Action openWindowsMenu, Action<string> log)
    {
        _forceWindowsMenu = forceWindowsMenu;
        _openPopup = openPopup;
        _openWindowsMenu = openWindowsMenu;
        _log = log;
    }

    /// <summary>True when the environment asks for the Windows menu.</summary>
    public static bool SwitchFromEnvironment() =>
        Environment.GetEnvironmentVariable("YS_TRAY_WINDOWS_MENU") == "1";

    /// <summary>True when the last <see cref="Show"/> opened the Windows menu.</summary>
    public bool UsedFallback { get; private set; }

    public void Show()
    {
        // _popupBroken is never cleared, so after one failure this instance always shows the
        // Windows menu.
        if (!_forceWindowsMenu() && !_popupBroken)
        {
            try
            {
                _openPopup();
                // Set only after _openPopup returns; a throw falls through to the fallback, which
                // sets it to true.
                UsedFallback = false;
                return;
            }
            catch (Exception ex)
            {
                _popupBroken = true;
                _log("Tray popup failed to open, using the Windows menu: " + ex.Message);
            }
        }
        UsedFallback = true;
        _openWindowsMenu();
    }
}
