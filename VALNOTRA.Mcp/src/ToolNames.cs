/*
 * Each MCP tool name is a string constant, grouped by area. QaGated names the eight launch, client
 * and desktop tools, and All names every constant exactly once. InternalToolPolicy uses All as its
 * allowed set when given null, so a new constant left out of All is refused by such a policy.
 * Names are compared ordinally, so callers must send the exact lower-case snake_case spelling.
 */
namespace VALNOTRA.Mcp;

/// Machine-readable tool names.
public static class ToolNames
{
    // Control-channel tools.
    public const string ListClients = "list_clients";
    /// <summary>
    /// Values must stay distinct, because InternalToolPolicy loads them into a HashSet, where
    /// duplicates collapse into one entry.
    /// </summary>
    public const string Status = "status";
    public const string Exec = "exec";
    public const string Eval = "eval";
    public const string MoveTo = "move_to";
    public const string MoveStop = "move_stop";
    public const string Screenshot = "screenshot";
    public const string LogTail = "log_tail";
    public const string PressKey = "press_key";
    public const string WaitFor = "wait_for";
    public const string ChatTail = "chat_tail";
    /// <summary>
    /// The three qa_session names appear in All but not in QaGated.
    /// </summary>
    public const string QaSessionOpen = "qa_session_open";
    public const string QaSessionClose = "qa_session_close";
    public const string QaSessionStatus = "qa_session_status";

    // QA-gated launch and client tools.
    public const string LaunchTeam = "launch_team";
    /// <summary>
    /// Every name from launch_team through desktop_click is listed in QaGated as well as in All.
    /// </summary>
    public const string LaunchCharacter = "launch_character";
    public const string CloseClients = "close_clients";
    public const string Restage = "restage";
    public const string AdoptClient = "adopt_client";

    // QA-gated desktop tools.
    public const string DesktopStatus = "desktop_status";
    public const string DesktopRead = "desktop_read";
    public const string DesktopClick = "desktop_click";

    // Engine UI inspection and operation.
    public const string UiWindows = "ui_windows";
    public const string UiClick = "ui_click";
    public const string UiHover = "ui_hover";
    public const string UiSet = "ui_set";
    public const string UiRead = "ui_read";
    public const string UiTabs = "ui_tabs";
    public const string UiPills = "ui_pills";
    public const string UiOverlays = "ui_overlays";
    public const string UiFrame = "ui_frame";
    public const string UiEval = "ui_eval";
    public const string UiScroll = "ui_scroll";
    public const string UiDrag = "ui_drag";
    public const string UiResize = "ui_resize";

    // Game mouse automation.
    public const string MouseMove = "mouse_move";
    /// <summary>
    /// A name only passes a default InternalToolPolicy if it is also listed in All.
    /// </summary>
    public const string MouseClick = "mouse_click";
    public const string MouseDrag = "mouse_drag";
    /// <summary>
    /// MouseButton is the last entry in All, which follows the same grouping order as these
    /// constants.
    /// </summary>
    public const string MouseButton = "mouse_button";

    /// <summary>
    /// The tools behind the QA gate.
    /// </summary>
    public static readonly IReadOnlyList<string> QaGated = [LaunchTeam, LaunchCharacter, CloseClients, Restage, AdoptClient,
        DesktopStatus, DesktopRead, DesktopClick];

    /// <summary>Every tool.</summary>
    public static readonly IReadOnlyList<string> All =
    [
        ListClients, Status, Exec, Eval, MoveTo, MoveStop, Screenshot, LogTail,
        PressKey, WaitFor, ChatTail, QaSessionOpen, QaSessionClose, QaSessionStatus,
        LaunchTeam, LaunchCharacter, CloseClients, Restage, AdoptClient,
        DesktopStatus, DesktopRead, DesktopClick,
        UiWindows, UiClick, UiHover, UiSet, UiRead, UiTabs, UiPills, UiOverlays, UiFrame, UiEval,
        UiScroll, UiDrag, UiResize,
        MouseMove, MouseClick, MouseDrag, MouseButton
    ];
}
