namespace VALNOTRA.Desktop.Services;

/// <summary>What X-button click and "VALNOTRA.exe close" do: hide to tray (kept
/// running) or really exit.</summary>
public enum CloseAction
{
    /// <summary>Hide to tray; sessions stay managed.</summary>
    Hide,
    /// <summary>Actually exit; sessions are handed off or released by the app.</summary>
    Exit,
}

/// <summary>Why a window close was requested. A direct user close is the only
/// reason the "keep sessions running on close" preference applies — every other
/// reason tears stuck sessions down.</summary>
public enum CloseReason
{
    /// <summary>The X button or the "VALNOTRA.exe close" CLI verb.</summary>
    UserClose,
    /// <summary>The tray's Quit entry.</summary>
    AppExitRequested,
    /// <summary>The update "Apply & restart" restart.</summary>
    UpdateRestart,
    /// <summary>Windows shutting down or restarting.</summary>
    SessionEnding,
}
