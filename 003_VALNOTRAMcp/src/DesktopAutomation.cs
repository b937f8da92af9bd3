using System;

namespace VALNOTRA.Mcp;

/// <summary>One control's readable state on the Desktop app's window.</summary>
public sealed record DesktopReadResult(string Target, string Value);

/// <summary>What desktop_click did: which element, and whether it answered the action.</summary>
public sealed record DesktopClickResult(string Target, bool Clicked);

/// <summary>
/// The default seam's stub: every seam method refuses with a precise reason because this build
/// has no UI-Automation bridge to the Desktop app.
/// </summary>
public sealed class DesktopAutomationUnavailable : IDesktopAutomation
{
    public const string NotBuilt =
        "refused: this ys-mcp build has no Desktop-app UI-Automation bridge (the live tree walk is a " +
        "QA follow-up on #4310). The tool surface, the QA-session gate and the refusals are in place; " +
        "the bridge that reads and clicks the installed app's window is wired live.";

    /// <summary>
    /// Every seam method throws, so each DesktopTools call ends in this refusal once it gets past
    /// Require(). An empty or overlong target is refused before the stub is reached.
    /// </summary>
    public DesktopAppState Probe() { throw new ToolError(NotBuilt); }
    public string ReadElement(string automationId) { throw new ToolError(NotBuilt); }
    public bool InvokeElement(string automationId) { throw new ToolError(NotBuilt); }
    public bool Running() { throw new ToolError(NotBuilt); }
}

/// <summary>
/// Reads the installed Desktop app's own window (version, About text, update state) and invokes
/// its controls. Every tool calls Require() on the QA session first, so a server without a
/// session refuses before touching the app.
/// </summary>
public sealed class DesktopTools
{
    private readonly QaSessionStore _session;
    private readonly IDesktopAutomation _automation;

    public DesktopTools(QaSessionStore session, IDesktopAutomation automation)
    {
        _session = session;
        _automation = automation;
    }

    public DesktopStatusResult Status()
    {
        _session.Require();
        var state = _automation.Probe();
        // A null probe is reported the same way as a probe that says the app is stopped.
        if (state is null || !state.Running)
        {
            throw new ToolError("the GarteTro Desktop app is not running: start the installed app first (desktop tools read and drive its own window, they never launch it)");
        }
        return new DesktopStatusResult(true, state.Window, state.Version, state.UpdateState, state.About, state.Tree);
    }

    public DesktopReadResult Read(string target)
    {
        _session.Require();
        var key = CleanTarget(target);
        // The target is checked before the app, so a bad target is refused even while the app is
        // stopped.
        RequireRunning();
        // Null is a missing element, never an empty read.
        var value = _automation.ReadElement(key);
        if (value is null)
        {
            throw new ToolError($"no such element on the Desktop app's window: {key} (names come from the live inspection pass; read desktop_status first)");
        }
        return new DesktopReadResult(key, value);
    }

    public DesktopClickResult Click(string target)
    {
        _session.Require();
        var key = CleanTarget(target);
        RequireRunning();
        // False covers both "no element matched" and "matched but nothing acted on it"; the
        // message below names both.
        if (!_automation.InvokeElement(key))
        {
            // Never fake a click that nothing answered: a false return is a failed tool call.
            throw new ToolError($"could not click the Desktop app element {key} (element not found, or found but no action worked: tried InvokePattern, TogglePattern, SelectionItem, ExpandCollapse, then a clickable-point click after foregrounding the window and scrolling the target into view; if the target resolved but had no on-screen clickable point even after scroll it fails here rather than clicking empty coordinates; read desktop_status first, names come from the live inspection pass)");
        }
        return new DesktopClickResult(key, true);
    }

    private void RequireRunning()
    {
        if (!_automation.Running())
        {
            throw new ToolError("the GarteTro Desktop app is not running: start the installed app first");
        }
    }

    /// <summary>
    /// Limits apply after trimming: "  Save  " becomes "Save", and whitespace-only input is refused
    /// as empty.
    /// </summary>
    private static string CleanTarget(string? v)
    {
        var t = (v ?? "").Trim();
        if (t.Length == 0) throw new ToolError("target must not be empty (give an element AutomationId or its visible Name from desktop_status)");
        if (t.Length > 256) throw new ToolError("target is too long (max 256 characters)");
        return t;
    }
}
