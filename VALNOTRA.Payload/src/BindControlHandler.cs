using System.Collections.Generic;
using VALNOTRA.Control;
using VALNOTRA.Input.Binding;

namespace VALNOTRA.Payload;

/// <summary>
/// BIND vocabulary (`SETBIND` / `CLEARBIND` / `LISTBINDS`) on the control pipe,
/// operating on the payload's own BindManager.
///
/// Sticky: `SETBIND <name> <combo> <command...>`,
///         `CLEARBIND <name>` (Fail if not bound),
///         `LISTBINDS` (rows of name, combo, enabled, command).
/// </summary>
public static class BindControlHandler
{
    private const string NotReady = "bind module not initialized";

    /// <summary>
    /// Null means the opcode is not part of this vocabulary, so the caller can try other handlers.
    /// A null request also yields null.
    /// </summary>
    public static ControlResponse? Handle(BindManager? binds, ControlRequest req)
    {
        if (req == null) return null;
        switch (req.Opcode)
        {
            case "SETBIND":   return SetBind(binds, req);
            case "CLEARBIND": return ClearBind(binds, req);
            case "LISTBINDS": return ListBinds(binds);
            default:          return null;
        }
    }

    /// <summary>SETBIND: Args = [name, combo, command]. Binds by name through
    /// BindManager.BindKey(name, combo, command). On invalid input the response is Fail.</summary>
    public static ControlResponse SetBind(BindManager? binds, ControlRequest req)
    {
        if (binds == null) return ControlResponse.Fail(NotReady);
        // Missing arguments read as empty and every argument is trimmed, so a whitespace-only
        // argument counts as missing.
        string name = (req.Arg(0) ?? "").Trim();
        string combo = (req.Arg(1) ?? "").Trim();
        string command = (req.Arg(2) ?? "").Trim();
        if (name.Length == 0) return ControlResponse.Fail("bind name required; usage: SETBIND <name> <combo> <command>");
        // Rejecting whitespace here is what keeps LISTBINDS names free of spaces.
        if (HasWhitespace(name)) return ControlResponse.Fail("bind name may not contain whitespace: " + name);
        if (combo.Length == 0) return ControlResponse.Fail("key combo required; usage: SETBIND <name> <combo> <command>");
        if (command.Length == 0) return ControlResponse.Fail("bind command required; usage: SETBIND <name> <combo> <command>");

        // A combo that fails to parse and one that parses but is not valid get the same failure.
        if (!KeyCombo.TryParse(combo, out var kc) || !kc.IsValid)
            return ControlResponse.Fail("invalid key combo: " + combo);

        var bound = binds.BindKey(name, kc, command);
        // The reply echoes the name BindKey returned and the combo re-rendered by kc.ToString(),
        // which may differ from the text as typed.
        return ControlResponse.Okay("set", bound.Name, kc.ToString());
    }

    /// <summary>CLEARBIND: Args = [name]. Okay("cleared", name) if it existed,
    /// if not bound returns Fail.</summary>
    public static ControlResponse ClearBind(BindManager? binds, ControlRequest req)
    {
        if (binds == null) return ControlResponse.Fail(NotReady);
        string name = (req.Arg(0) ?? "").Trim();
        if (name.Length == 0) return ControlResponse.Fail("bind name required; usage: CLEARBIND <name>");
        return binds.Unbind(name)
            ? ControlResponse.Okay("cleared", name)
            : ControlResponse.Fail("not bound: " + name);
    }

    /// <summary>Definitions as rows of 4 by name, combo, enabled, command. Names with whitespace don't occur.
    /// No binds = 0 elements.</summary>
    public static ControlResponse ListBinds(BindManager? binds)
    {
        if (binds == null) return ControlResponse.Fail(NotReady);
        var all = binds.All();
        // The reply is a flat list of 4 strings per bind: 3 binds give 12 args, and no binds give
        // an empty Okay.
        var args = new List<string>(all.Count * 4);
        foreach (var b in all)
        {
            var info = b.ToInfo();
            args.Add(info.Name ?? "");
            args.Add(info.Combo ?? "");
            args.Add(info.Enabled ? "1" : "0");
            args.Add(info.Command ?? "");
        }
        return ControlResponse.Okay(args.ToArray());
    }

    private static bool HasWhitespace(string s)
    {
        foreach (char c in s) { if (char.IsWhiteSpace(c)) return true; }
        return false;
    }
}
