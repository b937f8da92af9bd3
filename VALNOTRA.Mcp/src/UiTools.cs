using System.Globalization;
using System.Text.Json;
using VALNOTRA.Control;

namespace VALNOTRA.Mcp;

/// <summary>What a page script answered: the client, the window it ran in and the script's value.</summary>
public sealed record UiResult(int Pid, string Character, string Window, JsonElement Value);

/// <summary>
/// The page scripts the ui_* tools send as UIJS. Each is one ES5 call on the window's probe kit <c>T</c>
/// (<c>T.read(target)</c>, <c>T.click(target)</c>, ...), its arguments as JSON literals; the payload runs it in
/// the window's page and answers the value of the last statement as JSON.
/// </summary>
public static class UiScript
{
    public const int DefaultTimeoutMs = 3000;
    public const int MaxTimeoutMs = 10000;

    /// <summary>The window name; blank is the whole page (*) where allowed.</summary>
    public static string Window(string? window, bool allowStar)
    {
        var w = (window ?? "").Trim();
        if (w.Length == 0 && allowStar) return "*";
        if (w.Length == 0 || (w == "*" && !allowStar))
            throw new ToolError("window is required: the name field of ui_windows" + (allowStar ? ", or *" : ""));
        return w;
    }

    /// <summary>The target as a JS object literal: {"css": …} for a selector (starts with . # [ or holds
    /// .#[]&gt;:=), {"text": …} for visible text; "text=Foo" forces text.</summary>
    public static string Target(string? target)
    {
        var t = (target ?? "").Trim();
        if (t.StartsWith("text=", StringComparison.Ordinal)) return Obj("text", t[5..].Trim());
        if (t.Length == 0) throw new ToolError("target is required: a CSS selector or the element's visible text");
        return t.IndexOfAny(".#[]>:=".ToCharArray()) >= 0 ? Obj("css", t) : Obj("text", t);
    }

    /// <summary>The visible text of a target, as one string.</summary>
    public static string Text(string target) => Call("text", target);

    public static string Call(string op, params string[] args) => "T." + op + "(" + string.Join(",", args) + ")";

    public static string Js(string? s) => s == null ? "null" : JsonSerializer.Serialize(s);

    public static string Js(int v) => v.ToString(CultureInfo.InvariantCulture);

    /// <summary>True when the client refused UIJS because 'Allow automation tools' is off.</summary>
    public static bool IsNotAvailable(ControlResponse r) => !r.Ok && AutomationToolsSetting.IsRefusal((r.Error ?? "").Trim());

    private static string Obj(string kind, string v) => "{" + Js(kind) + ":" + Js(v) + "}";
}

/// <summary>
/// The engine UI tools: read and operate the game's in-process app windows through page scripts (UIJS).
/// Reads take any marked client; actions only one this QA session owns unless allowUnowned.
/// </summary>
public sealed class UiTools
{
    public const string NotAvailable =
        "UIJS not available: the setting 'Allow automation tools' is off. Switch it on in the GarteTro Desktop app " +
        "(Settings, Advanced), or launch a bundle staged with -QaTools";

    private readonly ClientDirectory _clients;
    private readonly IControlTransport _control;

    public UiTools(ClientDirectory clients, IControlTransport control)
    {
        _clients = clients;
        _control = control;
    }

    public UiResult Windows(string? client, int timeoutMs) => Read(client, "*", UiScript.Call("windows"), timeoutMs);

    public UiResult ReadTarget(string? client, string? window, string target, int timeoutMs) =>
        Read(client, UiScript.Window(window, true), UiScript.Call("read", UiScript.Target(target)), timeoutMs);

    public UiResult Tabs(string? client, string? window, int timeoutMs) =>
        Read(client, UiScript.Window(window, true), UiScript.Call("tabs"), timeoutMs);

    public UiResult Pills(string? client, string window, int timeoutMs) =>
        Read(client, UiScript.Window(window, false), UiScript.Call("pills"), timeoutMs);

    public UiResult Overlays(string? client, int timeoutMs) => Read(client, "*", UiScript.Call("overlays"), timeoutMs);

    public UiResult Frame(string? client, string window, int timeoutMs) =>
        Read(client, UiScript.Window(window, false), UiScript.Call("frame"), timeoutMs);

    public UiResult Click(string? client, string? window, string target, bool allowUnowned, int timeoutMs) =>
        Act(client, UiScript.Window(window, true), UiScript.Call("click", UiScript.Target(target)), allowUnowned, timeoutMs);

    public UiResult Hover(string? client, string? window, string target, bool allowUnowned, int timeoutMs) =>
        Act(client, UiScript.Window(window, true), UiScript.Call("hover", UiScript.Target(target)), allowUnowned, timeoutMs);

    public UiResult Set(string? client, string? window, string target, string value, bool allowUnowned, int timeoutMs) =>
        Act(client, UiScript.Window(window, true), UiScript.Call("set", UiScript.Target(target), UiScript.Js(value ?? "")), allowUnowned, timeoutMs);

    public UiResult Scroll(string? client, string? window, string target, int dy, bool allowUnowned, int timeoutMs) =>
        Act(client, UiScript.Window(window, true), UiScript.Call("scroll", UiScript.Target(target), UiScript.Js(dy)), allowUnowned, timeoutMs);

    public UiResult Drag(string? client, string window, int toX, int toY, string? from, bool allowUnowned, int timeoutMs) =>
        Act(client, UiScript.Window(window, false), UiScript.Call("drag", string.IsNullOrWhiteSpace(from) ? "null" : UiScript.Target(from),
            UiScript.Js(toX), UiScript.Js(toY)), allowUnowned, timeoutMs);

    public UiResult Resize(string? client, string window, int width, int height, string? handle, bool allowUnowned, int timeoutMs)
    {
        var h = string.IsNullOrWhiteSpace(handle) ? "se" : handle.Trim().ToLowerInvariant();
        if (h is not ("n" or "s" or "e" or "w" or "ne" or "nw" or "se" or "sw")) throw new ToolError("handle must be n, s, e, w, ne, nw, se or sw");
        return Act(client, UiScript.Window(window, false), UiScript.Call("resize", UiScript.Js(h), UiScript.Js(width), UiScript.Js(height)), allowUnowned, timeoutMs);
    }

    public UiResult Eval(string? client, string? window, string script, bool allowUnowned, int timeoutMs)
    {
        if (string.IsNullOrWhiteSpace(script)) throw new ToolError("script is required");
        return Act(client, UiScript.Window(window, true), script, allowUnowned, timeoutMs);
    }

    private UiResult Read(string? client, string window, string script, int timeoutMs) =>
        Run(_clients.Resolve(client), window, script, timeoutMs);

    private UiResult Act(string? client, string window, string script, bool allowUnowned, int timeoutMs) =>
        Run(_clients.ResolveForAction(client, allowUnowned), window, script, timeoutMs);

    private UiResult Run(MarkedClient c, string window, string script, int timeoutMs)
    {
        // 0 or less is the 3000 ms default; above 10000 is clamped.
        var t = timeoutMs <= 0 ? UiScript.DefaultTimeoutMs : Math.Min(timeoutMs, UiScript.MaxTimeoutMs);
        var reply = _control.UiJs(c.Pid, window, script, t);
        if (UiScript.IsNotAvailable(reply)) throw new ToolError(NotAvailable);
        if (!reply.Ok) throw new ToolError("ui: " + (reply.Error ?? "error").Trim());
        var text = string.Join(" ", reply.Fields);
        JsonElement value;
        try { value = JsonSerializer.Deserialize<JsonElement>(text.Length == 0 ? "null" : text); }
        catch (JsonException) { value = JsonSerializer.SerializeToElement(text); }
        return new UiResult(c.Pid, c.Character, window, value);
    }
}
