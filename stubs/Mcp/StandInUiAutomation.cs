// Stand-in for Windows UI Automation's client side off Windows (DesktopAutomation picks it when
// !OperatingSystem.IsWindows()): the Desktop app's window is the desktop head's, whose provider side
// (stubs/DesktopHead/HeadlessAutomation.cs) serves its live element tree on the Unix socket
// "ys-desktop-uia.<user>" under TMPDIR. One JSON line each way: {"op":"tree"} answers the window and its
// elements (runtime id, automation id, name, control type, value, patterns, children); {"op":"invoke"|"scroll",
// "id":N[,"how":"Invoke"]} acts on the element with that runtime id. No socket means the app is not running.
using System.IO.Pipes;
using System.Text.Json.Nodes;

namespace VALNOTRA.Mcp;

internal sealed class StandInUiAutomation : IUiAutomation
{
    public static string PipeName => "ys-desktop-uia." + Environment.UserName;

    public IUiaElement? AppWindow() => Ask(new JsonObject { ["op"] = "tree" })?["root"] is JsonObject root ? new Element(root, null) : null;

    /// <summary>One request and its answer; null when no app serves the socket.</summary>
    private static JsonNode? Ask(JsonObject request)
    {
        using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut);
        try { pipe.Connect(1000); }
        catch (Exception e) when (e is TimeoutException or IOException) { return null; }
        using var reader = new StreamReader(pipe);
        using var writer = new StreamWriter(pipe) { AutoFlush = true };
        writer.WriteLine(request.ToJsonString());
        return reader.ReadLine() is { } line ? JsonNode.Parse(line) : null;
    }

    private sealed class Element : IUiaElement
    {
        private readonly int _id;
        private readonly string[] _patterns;

        public Element(JsonObject n, Element? parent)
        {
            Parent = parent;
            _id = (int)n["id"]!;
            AutomationId = (string?)n["aid"];
            Name = (string?)n["name"];
            ControlTypeName = (string?)n["type"];
            Value = (string?)n["value"];
            _patterns = n["patterns"]?.AsArray().Select(p => (string)p!).ToArray() ?? [];
            Children = n["children"]?.AsArray().OfType<JsonObject>().Select(c => (IUiaNode)new Element(c, this)).ToList() ?? [];
        }

        public string? AutomationId { get; }
        public string? Name { get; }
        public string? ControlTypeName { get; }
        public string? Value { get; }
        public IReadOnlyList<IUiaNode> Children { get; }
        public IUiaNode? Parent { get; }
        public bool HasInvoke => _patterns.Contains(nameof(InvokeStrategy.Invoke));
        public bool HasDefaultAction => _patterns.Contains(nameof(InvokeStrategy.DefaultAction));
        public bool HasToggle => _patterns.Contains(nameof(InvokeStrategy.Toggle));
        public bool HasSelectionItem => _patterns.Contains(nameof(InvokeStrategy.SelectionItem));
        public bool HasExpandCollapse => _patterns.Contains(nameof(InvokeStrategy.ExpandCollapse));
        public bool HasClickablePoint => _patterns.Contains(nameof(InvokeStrategy.ClickablePoint));

        public bool TryScrollIntoView() => (bool?)Ask(new JsonObject { ["op"] = "scroll", ["id"] = _id })?["ok"] == true;

        public bool Invoke(InvokeStrategy how) => (bool?)Ask(new JsonObject { ["op"] = "invoke", ["id"] = _id, ["how"] = how.ToString() })?["ok"] == true;
    }
}
