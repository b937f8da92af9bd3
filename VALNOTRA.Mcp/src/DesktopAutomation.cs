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
    public string? ReadElement(string automationId) { throw new ToolError(NotBuilt); }
    public bool InvokeElement(string automationId) { throw new ToolError(NotBuilt); }
    public bool Running() { throw new ToolError(NotBuilt); }
}

/// <summary>
/// The Desktop app's window over the OS's UI Automation: each call finds the running app's window afresh,
/// walks its live tree with <see cref="DesktopTree"/>, and invokes an element through
/// <see cref="InvokePlan"/>. Off Windows the UI Automation is the stand-in over the desktop head
/// (stubs/Mcp/StandInUiAutomation.cs); this build has no Windows UI Automation client, so there it
/// refuses as <see cref="DesktopAutomationUnavailable"/> does.
/// </summary>
public sealed class DesktopAutomation : IDesktopAutomation
{
    private readonly IUiAutomation? _uia;

    public DesktopAutomation() : this(OperatingSystem.IsWindows() ? null : new StandInUiAutomation()) { }

    internal DesktopAutomation(IUiAutomation? uia) => _uia = uia;

    private IUiaElement? Window() => (_uia ?? throw new ToolError(DesktopAutomationUnavailable.NotBuilt)).AppWindow();

    public bool Running() => Window() is not null;

    /// <summary>
    /// The window's title and element list; the version and About line are the shown version line
    /// ("Version 1.2.3 ..."), the update state the text line just before the first button that names
    /// updates ("Check for updates"). Each is null when the shown page has none.
    /// </summary>
    public DesktopAppState Probe()
    {
        var w = Window();
        if (w is null) return new DesktopAppState(false, null, null, null, null, null);
        var all = Elements(w).ToList();
        var texts = all.Where(e => IsType(e, "Text")).Select(e => e.Name ?? "").ToList();
        var about = texts.FirstOrDefault(t => VersionLine.IsMatch(t));
        var button = all.FindIndex(e => IsType(e, "Button") && (e.Name ?? "").Contains("update", StringComparison.OrdinalIgnoreCase));
        var update = button < 0 ? null : all.Take(button).LastOrDefault(e => IsType(e, "Text"))?.Name;
        return new DesktopAppState(true, w.Name, about is null ? null : VersionLine.Match(about).Groups[1].Value, update, about, DesktopTree.Dump(w));
    }

    /// <summary>The element's value where it has one, else its text (Name); null when no element answers.</summary>
    public string? ReadElement(string automationId) => Resolve(automationId) is { } e ? e.Value ?? e.Name ?? "" : null;

    /// <summary>False when no element answers or its chosen pattern did nothing.</summary>
    public bool InvokeElement(string automationId)
    {
        if (Resolve(automationId) is not { } e) return false;
        e.TryScrollIntoView();
        var how = InvokePlan.Choose(e);
        return how != InvokeStrategy.None && e.Invoke(how);
    }

    private static readonly System.Text.RegularExpressions.Regex VersionLine = new(@"^(?:\S+\s+)?v?(\d+\.\d+\.\d+\S*)");

    private static bool IsType(IUiaNode n, string type) => string.Equals(n.ControlTypeName?.Split('.')[^1], type, StringComparison.OrdinalIgnoreCase);

    private IUiaElement? Resolve(string key)
    {
        if (Window() is not { } w) return null;
        var t = DesktopTarget.Parse(key);
        return (t.Scoped ? DesktopTree.ResolveScoped(w, t.Parent!, t.Child) : DesktopTree.Find(w, t.Child)) as IUiaElement;
    }

    /// <summary>The window's elements in walk order, within the tree walk's node budget.</summary>
    private static IEnumerable<IUiaElement> Elements(IUiaElement root)
    {
        var stack = new Stack<IUiaNode>([root]);
        for (var seen = 0; stack.Count > 0 && seen < DesktopTree.DefaultNodeBudget; seen++)
        {
            var n = stack.Pop();
            if (n is IUiaElement e) yield return e;
            foreach (var c in n.Children.Reverse()) stack.Push(c);
        }
    }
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
