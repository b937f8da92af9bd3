using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using ModelContextProtocol;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

namespace VALNOTRA.Mcp;

/// <summary>
/// A stateless catalog apart from ResultJson. Build maps the tool objects onto McpServerTool
/// instances with names, descriptions and hint flags, and every call goes through the gate first.
/// </summary>
public static class ToolCatalog
{
    /// <summary>
    /// Each argument pair given to gate.Run carries a length, not the text. Len returns the
    /// character count, and 0 for both null and "", so the two cannot be told apart. Example: exec
    /// with command "who" passes ("command", 3). Numeric arguments such as dy, width, height, to_x
    /// and to_y go in as their own values, and restage's bool goes in as 1 or 0.
    /// </summary>
    static int Len(string s) => s?.Length ?? 0;

    // ONE SERIALIZER FOR EVERY RESULT: the MCP default options with the ignore condition Never, so every field is
    // always on the wire, including false/0/""
    internal static readonly JsonSerializerOptions ResultJson = new(McpJsonUtilities.DefaultOptions)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.Never
    };

    /// <summary>
    /// This text is appended to the descriptions of all four mouse tools, so an edit here changes
    /// every one of them.
    /// </summary>
    private const string GameMouseNote =
        "Game mouse in-process (the game's own mouse hook, a virtual cursor): no OS input, the real cursor does not move and the client may stay in the background. " +
        "Goes to the game, not to overlay pages (use ui_click for those). Needs background input armed in the client (MB3 on, the default) and the user setting " +
        "'Allow automation tools' switched on (GarteTro Desktop app, Settings, Advanced; off by default) or a bundle staged with stage-payload.ps1 -QaTools.";

    /// <summary>
    /// observe, gate, policy and caller are always used, and the eight base tools are always defined.
    /// Each optional group (game, qa, desktop, ui, mouse) adds its tools only when it is not null.
    /// Passing null leaves those tool names out entirely, whatever the policy would allow.
    /// </summary>
    public static IReadOnlyList<McpServerTool> Build(YsMcpTools observe, ToolGate gate, IToolPolicy policy,
        CallerInfo caller, GameTools? game = null, QaTools? qa = null, UiTools? ui = null,
        MouseTools? mouse = null, DesktopTools? desktop = null)
    {
        // Each entry pairs a tool name with a factory, so McpServerTool.Create runs only for the
        // names the policy allows at the end of Build, and a denied tool is never built. The order
        // of this list is the order the tools are returned in. The policy sees only the name and
        // the caller, so two entries under one name would be allowed or denied together.
        // Every client argument may be left out (no name takes the single marked client, ClientDirectory):
        // it defaults to null, through Optional/DefaultParameterValue where a required argument follows it.
        List<(string Name, Func<McpServerTool> Create)> defs =
        [
            ("list_clients", () => McpServerTool.Create(
                () => gate.Run("list_clients", null, [], () => observe.ListClients()),
                Opt("list_clients", "List the marked GarteTro clients ([YS:Character/Server] window title): pid, character, server, " +
                    "launched_by_session and adopted_by_session (only those are this QA session's test clients; every client is marked, released ones too).", readOnly: true))),
            ("status", () => McpServerTool.Create(
                ([Description("Character name or pid of a marked client")] string? client = null) =>
                    gate.Run("status", client, [], () => observe.Status(client)),
                Opt("status", "STATUS of one client as named fields (name, zone, health, level, ...).", readOnly: true))),
            ("exec", () => McpServerTool.Create(
                ([Description("Character name or pid of a marked client"), Optional, DefaultParameterValue(null)] string? client,
                 [Description("Console command text")] string command,
                 [Description("true = act on a client this QA session did NOT launch (the operator's own or a released one); only on the operator's word")] bool allow_unowned = false) =>
                    gate.Run("exec", client, [("command", Len(command))], () => observe.Exec(client, command, allow_unowned)),
                Opt("exec", "Run one console command in the client (EXEC). A command that is login, quit, exit or camp (first word, optional slash) is refused; huancombat camp here/clear is fine. " +
                    "Acts only on a client this QA session launched or adopted unless allow_unowned is true."))),
            ("eval", () => McpServerTool.Create(
                ([Description("Character name or pid of a marked client"), Optional, DefaultParameterValue(null)] string? client,
                 [Description("Script expression, e.g. ${Me.Health}")] string expression) =>
                    gate.Run("eval", client, [("expression", Len(expression))], () => observe.Eval(client, expression)),
                Opt("eval", "Evaluate one read-only script expression in the client (EVAL). Position, health, combat, target and group values are read live at the call, not from a cached snapshot.", readOnly: true))),
            ("move_to", () => McpServerTool.Create(
                ([Description("Character name or pid of a marked client"), Optional, DefaultParameterValue(null)] string? client,
                 float x, float y, float z,
                 [Description("true = act on a client this QA session did NOT launch (the operator's own or a released one); only on the operator's word")] bool allow_unowned = false) =>
                    gate.Run("move_to", client, [], () => observe.MoveTo(client, x, y, z, allow_unowned)),
                Opt("move_to", "Start point-and-run movement to x,y,z (MOVETO). The client's own guards apply. " +
                    "Acts only on a client this QA session launched or adopted unless allow_unowned is true."))),
            ("move_stop", () => McpServerTool.Create(
                ([Description("Character name or pid of a marked client")] string? client = null,
                 [Description("true = act on a client this QA session did NOT launch (the operator's own or a released one); only on the operator's word")] bool allow_unowned = false) =>
                    gate.Run("move_stop", client, [], () => observe.MoveStop(client, allow_unowned)),
                Opt("move_stop", "Stop a MOVETO in progress. Acts only on a client this QA session launched or adopted unless allow_unowned is true."))),
            ("screenshot", () => McpServerTool.Create(
                ([Description("Character name or pid of a marked client")] string? client = null,
                 [Description("Maximum image width in px (default 1280)")] int maxWidth = 1280) =>
                    gate.Run("screenshot", client, [], () => observe.Screenshot(client, maxWidth)),
                Opt("screenshot", "Capture the client window as a PNG image.", readOnly: true, structured: false))),
            ("log_tail", () => McpServerTool.Create(
                ([Description("Character name or pid of a marked client")] string? client = null,
                 [Description("Number of lines (max 500)")] int lines = 50,
                 [Description("Only lines containing this text (case-insensitive)")] string? filter = null) =>
                    gate.Run("log_tail", client, [("filter", Len(filter))], () => observe.LogTail(client, lines, filter)),
                Opt("log_tail", "Last lines of the client's YS payload log.", readOnly: true)))
        ];

        if (game is not null)
        {
            // The null-forgiving game! holds even though the factory runs later, during the filter:
            // this closure is added only inside the game check, and game is never reassigned. qa!,
            // desktop!, ui! and mouse! below rely on the same rule. holdMs defaults to 0 while its
            // description names 3000. No default or cap is applied here, so the value reaches
            // PressKey as given.
            defs.Add(("press_key", () => McpServerTool.Create(
                ([Description("Character name or pid of a marked client"), Optional, DefaultParameterValue(null)] string? client,
                 [Description("Key name, e.g. w, space, f1")] string key,
                 [Description("tap | hold | release (default tap)")] string mode = "tap",
                 [Description("hold only: the server releases the key after this many ms (default 3000, max 10000) unless released first")] int holdMs = 0,
                 [Description("true = act on a client this QA session did NOT launch (the operator's own or a released one); only on the operator's word")] bool allow_unowned = false) =>
                    gate.Run("press_key", client, [("key", Len(key))], () => game!.PressKey(client, key, mode, holdMs, allow_unowned)),
                Opt("press_key", "Press one key in the client (PRESS tap / hold / release). Keyboard only. Works on a background client while its background input is armed (the default); a hold returns at once and is released by the server after holdMs or on shutdown. " +
                    "Tap and hold act only on a client this QA session launched unless allow_unowned is true; release is never refused."))));
            // timeoutMs defaults to 30000 here. The 300000 maximum named in the description is not
            // applied in this method. value, window and selector reach the gate as lengths, but
            // condition is not among the pairs.
            defs.Add(("wait_for", () => McpServerTool.Create(
                ([Description("Character name or pid of a marked client"), Optional, DefaultParameterValue(null)] string? client,
                 [Description("in_combat | out_of_combat | in_world | zone_is | expression_true | log_line | chat_line | ui_text")] string condition,
                 [Description("zone name, EVAL expression or regex, for the conditions that need one (ui_text: regex on the text). expression_true holds only when the EVAL result is TRUE or 1: a number such as ${Me.Health} never does, write a comparison that evaluates to TRUE. log_line and chat_line see only lines written after this call; a timeout names the file watched and how many new lines were read")] string? value = null,
                 [Description("Hard timeout in ms (max 300000)")] int timeoutMs = 30000,
                 [Description("ui_text only: window name (ui_windows) or *")] string? window = null,
                 [Description("ui_text only: CSS selector or visible text of the element to read")] string? selector = null) =>
                    gate.Run("wait_for", client, [("value", Len(value)), ("window", Len(window)), ("selector", Len(selector))],
                        () => game!.WaitFor(client, condition, value, timeoutMs, window, selector)),
                Opt("wait_for", "Wait (polling every 500 ms) until a condition holds; returns what matched and the elapsed time. A character that has no marked window yet is polled for within the timeout.", readOnly: true))));
            defs.Add(("chat_tail", () => McpServerTool.Create(
                ([Description("Character name or pid of a marked client")] string? client = null,
                 [Description("Number of lines (max 500)")] int lines = 50,
                 [Description("Only lines containing this text (case-insensitive)")] string? filter = null) =>
                    gate.Run("chat_tail", client, [("filter", Len(filter))], () => game!.ChatTail(client, lines, filter)),
                Opt("chat_tail", "Recent chat and system lines from the client's EQ2 chat log (needs /log on).", readOnly: true))));
        }

        // The session rules named in these descriptions (the 12 h span, the roster, the refusals,
        // replacement on reopen) are not applied here. This block only wires arguments into
        // QaTools and the gate.
        if (qa is not null)
        {
            // The roster is counted by entries, not by characters: null and an empty array both
            // give 0, and a three-name roster gives ("roster", 3). note and payload go in as
            // lengths.
            defs.Add(("qa_session_open", () => McpServerTool.Create(
                ([Description("What the operator asked for, in a few words")] string note,
                 [Description("Which payload launch_team and launch_character inject: staged (default: artifacts/Payload of the repo) or installed (the published release the Desktop app installed, %LOCALAPPDATA%/GarteTro.Desktop/current/Payload; refused when it is not there)")] string? payload = null,
                 [Description("Character names the operator named for this session, one name per entry (letters only): adopt_client works only on these. Omit when no client the Desktop app launched is to be adopted")] string[]? roster = null) =>
                    gate.Run("qa_session_open", null, [("note", Len(note)), ("payload", Len(payload)), ("roster", roster?.Length ?? 0)],
                        () => qa!.Open(note, payload, roster)),
                Opt("qa_session_open", "Open a QA session (12 h) that allows launch, close, restage and adopt_client. Call ONLY when the operator said to. " +
                    "Opening again replaces the session: its roster and every adoption end."))));
            defs.Add(("qa_session_close", () => McpServerTool.Create(
                () => gate.Run("qa_session_close", null, [], () => qa!.Close()),
                Opt("qa_session_close", "Close the QA session."))));
            defs.Add(("qa_session_status", () => McpServerTool.Create(
                () => gate.Run("qa_session_status", null, [], () => qa!.Status()),
                Opt("qa_session_status", "QA session state (with its payload choice, the payload file and whether it is there, and the roster), the launch harness and its redacted output, and the marked clients.", readOnly: true))));
            defs.Add(("adopt_client", () => McpServerTool.Create(
                ([Description("Character name (not a pid) of a marked client the installed Desktop app launched; it must be on the session's roster")] string client) =>
                    gate.Run("adopt_client", client, [], () => qa!.Adopt(client)),
                Opt("adopt_client", "Adopt ONE client this QA session did not launch, by character name, until the session closes or expires: the action tools then work on it " +
                    "without allow_unowned, and close_clients closes it only when it is named. Refused for a name that is not on the roster given at qa_session_open; " +
                    "pinned by pid and process start time (needs a QA session)."))));
            defs.Add(("launch_team", () => McpServerTool.Create(
                ([Description("Team name in the team file")] string? team,
                 [Description("Team file name in the configured teams folder (default teams.json)")] string? teamsFile = null,
                 [Description("Optional fleet relay pipe name (letters, digits, dash, underscore) so this team runs beside the GarteTro Desktop app, which holds the default pipe; later launch_character relaunches use it too")] string? relayPipe = null) =>
                    gate.Run("launch_team", null, [("team", Len(team)), ("teamsFile", Len(teamsFile)), ("relayPipe", Len(relayPipe))],
                        () => qa!.LaunchTeam(team, teamsFile, relayPipe)),
                Opt("launch_team", "Launch a team of marked test clients (needs an open QA session)."))));
            // launch_character puts the character name in the gate's client slot. launch_team
            // passes null there and gives only the lengths of team, teamsFile and relayPipe.
            defs.Add(("launch_character", () => McpServerTool.Create(
                ([Description("Character to launch (alone), or to relaunch into the team launched by launch_team")] string? name,
                 [Description("Label to launch it under when the character is listed under several (for example Quillanor: its second login); the refusal text lists the choices")] string? label = null) =>
                    gate.Run("launch_character", name, [("label", Len(label))], () => qa!.LaunchCharacter(name, label)),
                Opt("launch_character", "Launch one character: a lone launch (a one-member team that hosts no fleet relay) that runs beside any other client, the session's or the operator's; refused only when that character already runs. With a launch_team team running it is relaunched into that team instead. Needs a QA session."))));
            // client defaults to null, and that null reaches both the gate and CloseClients
            // unchanged. Per the description, no name means every launched client and not the
            // adopted ones. This tool and restage are the only two marked destructive.
            defs.Add(("close_clients", () => McpServerTool.Create(
                ([Description("Character name or pid of ONE client this session launched or adopted; omit to close every client this session LAUNCHED (an adopted client is closed only when it is named; the reply lists the adopted ones left running)")] string? client = null) =>
                    gate.Run("close_clients", client, [], () => qa!.CloseClients(client)),
                Opt("close_clients", "Close ONLY clients this QA session launched or adopted (pid and start time verified), stopped at once, no camp: the one named, or with no name every LAUNCHED one (an adopted client only by name); any other client is refused, never closed (needs a QA session).", destructive: true, structured: true))));
            // The bool is handed to the gate as 1 or 0, the only non-length, non-numeric pair in
            // the catalog. It also defaults to true here, so omitting it stages with -QaTools.
            defs.Add(("restage", () => McpServerTool.Create(
                ([Description("Stage with -QaTools (default true: the ui_* and mouse tools need it); the result says which was staged")] bool qaTools = true) =>
                    gate.Run("restage", null, [("qaTools", qaTools ? 1 : 0)], () => qa!.Restage(qaTools)),
                Opt("restage", "Run build/stage-payload.ps1 -Config Release -QaTools; refused while any marked client runs, naming any this session did not launch, and in a session opened with payload: installed (needs a QA session).", destructive: true))));
        }

        // All three desktop tools pass null as the gate's client, because they address the Desktop
        // app's window rather than a marked game client. The open-session rule stated in their
        // descriptions is not checked here.
        if (desktop is not null)
        {
            defs.Add(("desktop_status", () => McpServerTool.Create(
                () => gate.Run("desktop_status", null, [], () => desktop!.Status()),
                Opt("desktop_status", "Read whether the installed GarteTro Desktop app is running, and its version, update state and About line. Drives the INSTALLED Desktop app's OWN window over Windows UI Automation, not a game client. Needs an open QA session: with none open the tool refuses, so it never touches the app the operator is using outside a session. Never launches, closes or updates the app, never touches the installed files.", readOnly: true))));
            defs.Add(("desktop_read", () => McpServerTool.Create(
                ([Description("Automation element target: its AutomationId or its visible Name (spaces and localized labels allowed); or a scoped \"parent > child\" to pick a control inside one row (e.g. \"Varrow > Launch\" is the Launch button in the Varrow row), which disambiguates a Name repeated across rows. The names come from desktop_status, read it first")] string target) =>
                    gate.Run("desktop_read", null, [("target", Len(target))], () => desktop!.Read(target)),
                Opt("desktop_read", "Read the text or value of one named element of the Desktop app's window (e.g. the update state). Drives the INSTALLED Desktop app's OWN window over Windows UI Automation, not a game client. Needs an open QA session: with none open the tool refuses, so it never touches the app the operator is using outside a session. Never launches, closes or updates the app, never touches the installed files.", readOnly: true))));
            defs.Add(("desktop_click", () => McpServerTool.Create(
                ([Description("Automation element target: its AutomationId or its visible Name (spaces and localized labels allowed); or a scoped \"parent > child\" to pick a control inside one row (e.g. \"Varrow > Launch\" is the Launch button in the Varrow row), which disambiguates a Name repeated across rows. The names come from desktop_status, read it first")] string target) =>
                    gate.Run("desktop_click", null, [("target", Len(target))], () => desktop!.Click(target)),
                Opt("desktop_click", "Click (invoke) one named element of the Desktop app's window (e.g. launch a team, open About). Drives the INSTALLED Desktop app's OWN window over Windows UI Automation, not a game client. Needs an open QA session: with none open the tool refuses, so it never touches the app the operator is using outside a session. Never launches, closes or updates the app, never touches the installed files."))));
        }

        // Every ui tool's description repeats the 'Allow automation tools' requirement, but
        // nothing in this method checks that setting. The tools are added whenever ui is not null.
        if (ui is not null)
        {
            defs.Add(("ui_windows", () => McpServerTool.Create(
                ([Description("Character name or pid of a marked client")] string? client = null) =>
                    gate.Run("ui_windows", client, [], () => ui!.Windows(client, 0)),
                Opt("ui_windows", "List the open Bradetro app windows (page registry): name, title, hidden, minimized, mini, focused. Readout windows (Launch > Readouts: char, target, group, zone, console) are listed too, with readout:true. Needs the user setting 'Allow automation tools' switched on (GarteTro Desktop app, Settings, Advanced; off by default), or a bundle staged with stage-payload.ps1 -QaTools.", readOnly: true, structured: true))));
            // ui_read and ui_eval forward the caller's timeoutMs in the last position, where every
            // other ui call passes a literal 0. timeoutMs itself defaults to 0 while the
            // description names 3000. No default or cap is applied in this method.
            defs.Add(("ui_read", () => McpServerTool.Create(
                ([Description("Character name or pid of a marked client"), Optional, DefaultParameterValue(null)] string? client,
                 [Description("Window name (the name field of ui_windows), or * for the whole page")] string? window,
                 [Description("CSS selector (starts with . # [ or holds .#[]>:=) or visible text; text=Foo forces text")] string target,
                 [Description("Page wait in ms (default 3000, max 10000)")] int timeoutMs = 0) =>
                    gate.Run("ui_read", client, [("window", Len(window)), ("target", Len(target))], () => ui!.ReadTarget(client, window, target, timeoutMs)),
                Opt("ui_read", "Read one element: its visible text and state (value, checked, on, disabled, visible). Needs the user setting 'Allow automation tools' switched on (GarteTro Desktop app, Settings, Advanced; off by default), or a bundle staged with stage-payload.ps1 -QaTools.", readOnly: true, structured: true))));
            defs.Add(("ui_tabs", () => McpServerTool.Create(
                ([Description("Character name or pid of a marked client"), Optional, DefaultParameterValue(null)] string? client,
                 [Description("Window name (the name field of ui_windows), or * for the whole page")] string? window) =>
                    gate.Run("ui_tabs", client, [("window", Len(window))], () => ui!.Tabs(client, window, 0)),
                Opt("ui_tabs", "The visible tabs of a window: text, active, id, pane. Needs the user setting 'Allow automation tools' switched on (GarteTro Desktop app, Settings, Advanced; off by default), or a bundle staged with stage-payload.ps1 -QaTools.", readOnly: true, structured: true))));
            defs.Add(("ui_pills", () => McpServerTool.Create(
                ([Description("Character name or pid of a marked client"), Optional, DefaultParameterValue(null)] string? client,
                 [Description("Window name (the name field of ui_windows)")] string window) =>
                    gate.Run("ui_pills", client, [("window", Len(window))], () => ui!.Pills(client, window, 0)),
                Opt("ui_pills", "The window's title pill (state, word, tone, reason, shown text) and every visible pill in it. Needs the user setting 'Allow automation tools' switched on (GarteTro Desktop app, Settings, Advanced; off by default), or a bundle staged with stage-payload.ps1 -QaTools.", readOnly: true, structured: true))));
            defs.Add(("ui_overlays", () => McpServerTool.Create(
                ([Description("Character name or pid of a marked client")] string? client = null) =>
                    gate.Run("ui_overlays", client, [], () => ui!.Overlays(client, 0)),
                Opt("ui_overlays", "Tooltips, toasts and confirm dialogs showing anywhere on the page, including the whole-window close question (Exit? with Exit / Cancel; window is null there). Needs the user setting 'Allow automation tools' switched on (GarteTro Desktop app, Settings, Advanced; off by default), or a bundle staged with stage-payload.ps1 -QaTools.", readOnly: true, structured: true))));
            defs.Add(("ui_frame", () => McpServerTool.Create(
                ([Description("Character name or pid of a marked client"), Optional, DefaultParameterValue(null)] string? client,
                 [Description("Window name (the name field of ui_windows)")] string window) =>
                    gate.Run("ui_frame", client, [("window", Len(window))], () => ui!.Frame(client, window, 0)),
                Opt("ui_frame", "A window's frame: focus, opacity, hidden / minimized / mini, status text, position and size. Needs the user setting 'Allow automation tools' switched on (GarteTro Desktop app, Settings, Advanced; off by default), or a bundle staged with stage-payload.ps1 -QaTools.", readOnly: true, structured: true))));
            defs.Add(("ui_click", () => McpServerTool.Create(
                ([Description("Character name or pid of a marked client"), Optional, DefaultParameterValue(null)] string? client,
                 [Description("Window name (the name field of ui_windows), or * for the whole page")] string? window,
                 [Description("CSS selector (starts with . # [ or holds .#[]>:=) or visible text; text=Foo forces text")] string target,
                 [Description("true = act on a client this QA session did NOT launch (the operator's own or a released one); only on the operator's word")] bool allow_unowned = false) =>
                    gate.Run("ui_click", client, [("window", Len(window)), ("target", Len(target))], () => ui!.Click(client, window, target, allow_unowned, 0)),
                Opt("ui_click", "Click an element (DOM events, no OS input). A switch such as Combat or Harvest on starts game actions. Acts only on a client this QA session launched or adopted unless allow_unowned is true. Needs the user setting 'Allow automation tools' switched on (GarteTro Desktop app, Settings, Advanced; off by default), or a bundle staged with stage-payload.ps1 -QaTools.", structured: true))));
            defs.Add(("ui_hover", () => McpServerTool.Create(
                ([Description("Character name or pid of a marked client"), Optional, DefaultParameterValue(null)] string? client,
                 [Description("Window name (the name field of ui_windows), or * for the whole page")] string? window,
                 [Description("CSS selector (starts with . # [ or holds .#[]>:=) or visible text; text=Foo forces text")] string target,
                 [Description("true = act on a client this QA session did NOT launch (the operator's own or a released one); only on the operator's word")] bool allow_unowned = false) =>
                    gate.Run("ui_hover", client, [("window", Len(window)), ("target", Len(target))], () => ui!.Hover(client, window, target, allow_unowned, 0)),
                Opt("ui_hover", "Hover an element (read the tooltip with ui_overlays on a second call). Acts only on a client this QA session launched or adopted unless allow_unowned is true. Needs the user setting 'Allow automation tools' switched on (GarteTro Desktop app, Settings, Advanced; off by default), or a bundle staged with stage-payload.ps1 -QaTools.", structured: true))));
            // value reaches the gate only as its length, like window and target, so the text being
            // set never appears in the pairs.
            defs.Add(("ui_set", () => McpServerTool.Create(
                ([Description("Character name or pid of a marked client"), Optional, DefaultParameterValue(null)] string? client,
                 [Description("Window name (the name field of ui_windows), or * for the whole page")] string? window,
                 [Description("CSS selector (starts with . # [ or holds .#[]>:=) or visible text; text=Foo forces text")] string target,
                 [Description("Value: input text, true / false for a checkbox or switch, data-v or button text for a segment / tab list")] string value,
                 [Description("true = act on a client this QA session did NOT launch (the operator's own or a released one); only on the operator's word")] bool allow_unowned = false) =>
                    gate.Run("ui_set", client, [("window", Len(window)), ("target", Len(target)), ("value", Len(value))], () => ui!.Set(client, window, target, value, allow_unowned, 0)),
                Opt("ui_set", "Set an input, checkbox, switch or segment; returns its state. Acts only on a client this QA session launched or adopted unless allow_unowned is true. Needs the user setting 'Allow automation tools' switched on (GarteTro Desktop app, Settings, Advanced; off by default), or a bundle staged with stage-payload.ps1 -QaTools.", structured: true))));
            defs.Add(("ui_scroll", () => McpServerTool.Create(
                ([Description("Character name or pid of a marked client"), Optional, DefaultParameterValue(null)] string? client,
                 [Description("Window name (the name field of ui_windows), or * for the whole page")] string? window,
                 [Description("CSS selector (starts with . # [ or holds .#[]>:=) or visible text; text=Foo forces text")] string target,
                 [Description("Wheel delta in pixels (positive = down, negative = up)")] int dy,
                 [Description("true = act on a client this QA session did NOT launch (the operator's own or a released one); only on the operator's word")] bool allow_unowned = false) =>
                    gate.Run("ui_scroll", client, [("window", Len(window)), ("target", Len(target)), ("dy", dy)], () => ui!.Scroll(client, window, target, dy, allow_unowned, 0)),
                Opt("ui_scroll", "Send a real wheel event over an element. If the page does not take it (no preventDefault) the nearest scrollable ancestor scrolls by dy. Returns what scrolled and from / to. Zoom handlers (Blueprint, Map) take the event. Acts only on a client this QA session launched or adopted unless allow_unowned is true. Needs the user setting 'Allow automation tools' switched on (GarteTro Desktop app, Settings, Advanced; off by default), or a bundle staged with stage-payload.ps1 -QaTools.", structured: true))));
            defs.Add(("ui_drag", () => McpServerTool.Create(
                ([Description("Character name or pid of a marked client"), Optional, DefaultParameterValue(null)] string? client,
                 [Description("Window name (the name field of ui_windows)")] string window,
                 [Description("Client pixel the grab point ends at")] int to_x,
                 [Description("Client pixel the grab point ends at")] int to_y,
                 [Description("Element to grab; omit for the window's title bar")] string? from = null,
                 [Description("true = act on a client this QA session did NOT launch (the operator's own or a released one); only on the operator's word")] bool allow_unowned = false) =>
                    gate.Run("ui_drag", client, [("window", Len(window)), ("from", Len(from)), ("to_x", to_x), ("to_y", to_y)], () => ui!.Drag(client, window, to_x, to_y, from, allow_unowned, 0)),
                Opt("ui_drag", "Drag a window by its title bar (mousedown, moves, mouseup on the page's own handlers, so the clamp, snap and saved position apply). Returns the rect before and after. Acts only on a client this QA session launched or adopted unless allow_unowned is true. Needs the user setting 'Allow automation tools' switched on (GarteTro Desktop app, Settings, Advanced; off by default), or a bundle staged with stage-payload.ps1 -QaTools.", structured: true))));
            defs.Add(("ui_resize", () => McpServerTool.Create(
                ([Description("Character name or pid of a marked client"), Optional, DefaultParameterValue(null)] string? client,
                 [Description("Window name (the name field of ui_windows)")] string window,
                 [Description("Wanted width in the window's own pixels")] int width,
                 [Description("Wanted height in the window's own pixels")] int height,
                 [Description("Handle to pull: n s e w ne nw se sw (default se)")] string handle = "se",
                 [Description("true = act on a client this QA session did NOT launch (the operator's own or a released one); only on the operator's word")] bool allow_unowned = false) =>
                    gate.Run("ui_resize", client, [("window", Len(window)), ("width", width), ("height", height), ("handle", Len(handle))], () => ui!.Resize(client, window, width, height, handle, allow_unowned, 0)),
                Opt("ui_resize", "Resize a window by pulling one of its resize handles; the page's minimum and screen clamp apply, so read the returned rect for the real size. Acts only on a client this QA session launched or adopted unless allow_unowned is true. Needs the user setting 'Allow automation tools' switched on (GarteTro Desktop app, Settings, Advanced; off by default), or a bundle staged with stage-payload.ps1 -QaTools.", structured: true))));
            // Only the script's length goes to the gate, never the script text. Its description
            // says it can click, which is why readOnly is left false even though it is listed
            // beside the read tools.
            defs.Add(("ui_eval", () => McpServerTool.Create(
                ([Description("Character name or pid of a marked client"), Optional, DefaultParameterValue(null)] string? client,
                 [Description("Window name (the name field of ui_windows), or * for the whole page")] string? window,
                 [Description("Page script (ES5; T = the probe kit for the window; the value of the last statement is returned; no top-level return)")] string script,
                 [Description("Page wait in ms (default 3000, max 10000)")] int timeoutMs = 0,
                 [Description("true = act on a client this QA session did NOT launch (the operator's own or a released one); only on the operator's word")] bool allow_unowned = false) =>
                    gate.Run("ui_eval", client, [("window", Len(window)), ("script", Len(script))], () => ui!.Eval(client, window, script, allow_unowned, timeoutMs)),
                Opt("ui_eval", "Escape hatch: run a page script in a window (UIJS). It can click, so it counts as an action. Acts only on a client this QA session launched or adopted unless allow_unowned is true. Needs the user setting 'Allow automation tools' switched on (GarteTro Desktop app, Settings, Advanced; off by default), or a bundle staged with stage-payload.ps1 -QaTools.", structured: true))));
        }

        // The mouse tools hand the gate no argument pairs, only the tool name and the client.
        // Coordinates, button, steps, action and holdMs go straight to MouseTools, and their 0
        // defaults pass through unchanged.
        if (mouse is not null)
        {
            defs.Add(("mouse_move", () => McpServerTool.Create(
                ([Description("Character name or pid of a marked client"), Optional, DefaultParameterValue(null)] string? client,
                 [Description("Client-area pixel (0,0 = top left of the game view); must be inside the client area")] int x,
                 [Description("Client-area pixel (0,0 = top left of the game view); must be inside the client area")] int y,
                 [Description("true = act on a client this QA session did NOT launch (the operator's own or a released one); only on the operator's word")] bool allow_unowned = false) =>
                    gate.Run("mouse_move", client, [], () => mouse!.Move(client, x, y, allow_unowned)),
                Opt("mouse_move", "Move the game mouse to a client-area point. Acts only on a client this QA session launched or adopted unless allow_unowned is true. " + GameMouseNote))));
            defs.Add(("mouse_click", () => McpServerTool.Create(
                ([Description("Character name or pid of a marked client"), Optional, DefaultParameterValue(null)] string? client,
                 [Description("Client-area pixel (0,0 = top left of the game view); must be inside the client area")] int x,
                 [Description("Client-area pixel (0,0 = top left of the game view); must be inside the client area")] int y,
                 [Description("left | right | middle (default left)")] string button = "left",
                 [Description("true = act on a client this QA session did NOT launch (the operator's own or a released one); only on the operator's word")] bool allow_unowned = false) =>
                    gate.Run("mouse_click", client, [], () => mouse!.Click(client, x, y, button, allow_unowned)),
                Opt("mouse_click", "Click in the game at a client-area point (move, down, up one frame later). A click can target, loot or open things in the world. Acts only on a client this QA session launched or adopted unless allow_unowned is true. " + GameMouseNote))));
            defs.Add(("mouse_drag", () => McpServerTool.Create(
                ([Description("Character name or pid of a marked client"), Optional, DefaultParameterValue(null)] string? client,
                 [Description("Client-area pixel (0,0 = top left of the game view); must be inside the client area")] int x1,
                 [Description("Client-area pixel (0,0 = top left of the game view); must be inside the client area")] int y1,
                 [Description("Client-area pixel (0,0 = top left of the game view); must be inside the client area")] int x2,
                 [Description("Client-area pixel (0,0 = top left of the game view); must be inside the client area")] int y2,
                 [Description("left | right | middle (default left)")] string button = "left",
                 [Description("Intermediate moves, 1 to 20 (0 = default 8)")] int steps = 0,
                 [Description("true = act on a client this QA session did NOT launch (the operator's own or a released one); only on the operator's word")] bool allow_unowned = false) =>
                    gate.Run("mouse_drag", client, [], () => mouse!.Drag(client, x1, y1, x2, y2, button, steps, allow_unowned)),
                Opt("mouse_drag", "Short drag in the game: press at (x1,y1), stepped moves to (x2,y2), release. Returns when done; the button is always released. Acts only on a client this QA session launched or adopted unless allow_unowned is true. " + GameMouseNote))));
            // In the gate's pairs, down and up look the same: action is passed only to
            // ButtonAction. x, y and holdMs default to 0 and are passed for up as well.
            defs.Add(("mouse_button", () => McpServerTool.Create(
                ([Description("Character name or pid of a marked client"), Optional, DefaultParameterValue(null)] string? client,
                 [Description("down | up")] string action,
                 [Description("left | right | middle (default left)")] string button = "left",
                 [Description("down only: Client-area pixel (0,0 = top left of the game view); must be inside the client area")] int x = 0,
                 [Description("down only: Client-area pixel (0,0 = top left of the game view); must be inside the client area")] int y = 0,
                 [Description("down only: the server releases the button after this many ms (default 1000, max 5000) unless released first")] int holdMs = 0,
                 [Description("true = act on a client this QA session did NOT launch (the operator's own or a released one); only on the operator's word")] bool allow_unowned = false) =>
                    gate.Run("mouse_button", client, [], () => mouse!.ButtonAction(client, action, button, x, y, holdMs, allow_unowned)),
                Opt("mouse_button", "Hold or release one game mouse button. down returns at once and is released by the server after holdMs or on shutdown; up is never refused. Down acts only on a client this QA session launched unless allow_unowned is true. " + GameMouseNote))));
        }

        // Filter first, create second: Create is called only for allowed entries. Each call to
        // Build makes a fresh list of tool instances. If the policy allows nothing, or every
        // optional group is null and the base tools are denied, the list is empty.
        return defs.Where(d => policy.IsAllowed(d.Name, caller))
            .Select(d => d.Create()).ToList();
    }

    /// <summary>
    /// Shared options for every tool. OpenWorld is always false, and every tool serializes its
    /// result with ResultJson. structured defaults to true, and screenshot is the only tool that
    /// passes false. Only close_clients and restage pass destructive. readOnly and destructive are
    /// independent flags, and nothing here stops a caller from setting both.
    /// </summary>
    private static McpServerToolCreateOptions Opt(string name, string description,
        bool readOnly = false, bool structured = true, bool destructive = false) =>
        new()
        {
            Name = name,
            Description = description,
            ReadOnly = readOnly,
            Destructive = destructive,
            OpenWorld = false,
            UseStructuredContent = structured,
            SerializerOptions = ResultJson
        };
}
