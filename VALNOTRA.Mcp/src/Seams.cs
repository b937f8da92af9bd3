using System.Drawing;
using VALNOTRA.Control;

namespace VALNOTRA.Mcp;

/// <summary>The control channel to one game client, as <see cref="PipeControlTransport"/> speaks it.</summary>
public interface IControlTransport
{
    ControlResponse Status(int pid);
    ControlResponse Exec(int pid, string command);
    ControlResponse Eval(int pid, string expression);
    ControlResponse MoveTo(int pid, float x, float y, float z);
    ControlResponse MoveStop(int pid);
    ControlResponse Press(int pid, string key, string mode);
    ControlResponse InputStatus(int pid);
    ControlResponse UiJs(int pid, string window, string script, int timeoutMs);
    ControlResponse Mouse(int pid, string sub, params string[] args);
}

/// <summary>The host's window facts (<see cref="SystemWindowFacts"/>).</summary>
public interface IWindowFacts
{
    nint ForegroundWindow();
    string? ImagePath(int pid);
}

/// <summary>A picture of one window (<see cref="PrintWindowCapture"/>).</summary>
public interface IWindowCapture
{
    Bitmap Capture(nint hwnd);

    /// <summary>The window as PNG, at most maxWidth wide: the capture through <see cref="PngEncoder"/>.</summary>
    (byte[] Png, int Width, int Height) CapturePng(nint hwnd, int maxWidth)
    {
        using var bmp = Capture(hwnd);
        return PngEncoder.Encode(bmp, maxWidth);
    }
}

/// <summary>New lines of a followed file (<see cref="FileFollower"/>).</summary>
public interface ILineSource
{
    IReadOnlyList<string> ReadNew();
    string Describe();
}

/// <summary>Which tools a caller may run (<see cref="InternalToolPolicy"/>).</summary>
public interface IToolPolicy
{
    bool IsAllowed(string tool, CallerInfo caller);
}

/// <summary>Which marked clients this QA session launched or adopted (<see cref="SessionClients"/>).</summary>
public interface ISessionOwnership
{
    bool Owns(MarkedClient c);
    bool IsAdopted(MarkedClient c);
}

/// <summary>The Desktop app's window over UI Automation (<see cref="DesktopAutomation"/>).</summary>
public interface IDesktopAutomation
{
    DesktopAppState Probe();
    string? ReadElement(string automationId);
    bool InvokeElement(string automationId);
    bool Running();
}

/// <summary>What a probe of the Desktop app's window read.</summary>
public sealed record DesktopAppState(bool Running, string? Window, string? Version, string? UpdateState, string? About, string? Tree);

/// <summary>desktop_status: the running app's window, version, update state, About line and element list.</summary>
public sealed record DesktopStatusResult(bool Running, string? Window, string? Version, string? UpdateState, string? About, string? Tree);

/// <summary>One client a backend is asked to close: the same shape as <see cref="LaunchedClient"/>.</summary>
public sealed record OwnedClient(int Pid, long StartedUnixMs, string Character);

/// <summary>One element of a UI Automation tree, as <see cref="DesktopTree"/> walks it.</summary>
public interface IUiaNode
{
    string? AutomationId { get; }
    string? Name { get; }
    string? ControlTypeName { get; }
    IReadOnlyList<IUiaNode> Children { get; }
    IUiaNode? Parent { get; }
    bool TryScrollIntoView();
}

/// <summary>The patterns an element offers, for <see cref="InvokePlan.Choose"/>.</summary>
public interface IInvokeTarget
{
    bool HasInvoke { get; }
    bool HasDefaultAction { get; }
    bool HasToggle { get; }
    bool HasSelectionItem { get; }
    bool HasExpandCollapse { get; }
    bool HasClickablePoint { get; }
}

/// <summary>The operating system's UI Automation as <see cref="DesktopAutomation"/> reads it.</summary>
public interface IUiAutomation
{
    /// <summary>The running Desktop app's top-level window with its live element tree; null when the app is not running.</summary>
    IUiaElement? AppWindow();
}

/// <summary>One live element: its place in the tree, the patterns it offers, its text or value, and each pattern's action.</summary>
public interface IUiaElement : IUiaNode, IInvokeTarget
{
    /// <summary>The value (ValuePattern, toggle state) where the element has one, else null: its text is its Name.</summary>
    string? Value { get; }
    bool Invoke(InvokeStrategy how);
}

public enum InvokeStrategy { None, Invoke, DefaultAction, Toggle, SelectionItem, ExpandCollapse, ClickablePoint }
