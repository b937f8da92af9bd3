using VALNOTRA.Desktop.Localization;
using VALNOTRA.MultiBox.Config;
using VALNOTRA.MultiBox.Input;

namespace VALNOTRA.Desktop.Services;

/// <summary>Who a command goes to: every session, the ticked ones, or a link group's members.</summary>
public sealed record CommandTarget(CommandTargetKind Kind, string? GroupName = null)
{
    public static CommandTarget All { get; } = new(CommandTargetKind.All);
    public static CommandTarget Selected { get; } = new(CommandTargetKind.Selected);
    public static CommandTarget Group(string name) => new(CommandTargetKind.Group, name);
}

/// <summary>One session's answer to a send.</summary>
public sealed record CommandSendItem(int Pid, string Session, bool Ok, string Message);

/// <summary>The per-session answers of one send, or why nobody was sent to.</summary>
public sealed class CommandSendResult
{
    public IReadOnlyList<CommandSendItem> Items { get; init; } = Array.Empty<CommandSendItem>();
    public string? Error { get; init; }
    public int Sent => Items.Count(i => i.Ok);
    /// <summary>Nothing failed and at least one session took it.</summary>
    public bool AllOk => Error is null && Items.Count > 0 && Items.All(i => i.Ok);
    public string SummaryText(Func<string, string>? text) => RouterText.Summary(text, this);
}

/// <summary>The router's own wording.</summary>
public static class RouterText
{
    public static string NoRecipients(Func<string, string>? text, CommandTargetKind kind) => kind switch
    {
        CommandTargetKind.Selected => LocFormat.Text(text, "Router_NoneSelected", "no session is selected"),
        CommandTargetKind.Group => LocFormat.Text(text, "Router_NoGroupMembers", "no member of the group is running"),
        _ => LocFormat.Text(text, "Router_NoSessions", "no live sessions"),
    };

    /// <summary>Fixed English name of a target, for logs.</summary>
    public static string TargetText(CommandTarget t) => t.Kind switch
    {
        CommandTargetKind.Selected => "selected",
        CommandTargetKind.Group => $"group '{t.GroupName}'",
        _ => "all",
    };

    public static string Summary(Func<string, string>? text, CommandSendResult r)
    {
        if (r.Error is not null) return r.Error;
        var s = LocFormat.Text(text, "Router_SentFmt", "sent to {0}/{1}", r.Sent, r.Items.Count);
        var bad = r.Items.Where(i => !i.Ok).Select(i => LocFormat.Text(text, "Common_NameDetailFmt", "{0}: {1}", i.Session, i.Message)).ToList();
        return bad.Count == 0 ? s : s + " - " + string.Join("; ", bad);
    }
}

/// <summary>
/// Sends commands, command lines and keystrokes to roster sessions over each one's own control pipe.
/// Every recipient gets its own answer; one that fails or throws does not stop the rest.
/// </summary>
public sealed class SessionCommandRouter
{
    private readonly Func<int, ISessionControl> _controlFor;
    private readonly LinkConfigStore? _links;
    private readonly Func<string, string>? _text;

    public SessionCommandRouter(Func<int, ISessionControl> controlFor, LinkConfigStore? links = null, Func<string, string>? text = null)
    {
        _controlFor = controlFor; _links = links; _text = text;
    }

    /// <summary>The sessions a target names, in roster order. A group matches its members by session
    /// name (the character, or pid&lt;N&gt;), ignoring case.</summary>
    public IReadOnlyList<RosterEntry> Resolve(IReadOnlyList<RosterEntry> roster, CommandTarget target)
    {
        switch (target.Kind)
        {
            case CommandTargetKind.Selected: return roster.Where(e => e.IsSelected).ToList();
            case CommandTargetKind.Group:
                var members = _links?.FindGroup(target.GroupName ?? "")?.Group.Members ?? new List<string>();
                return roster.Where(e => members.Any(m => string.Equals(m, e.SessionName, StringComparison.OrdinalIgnoreCase))).ToList();
            default: return roster.ToList();
        }
    }

    /// <summary>The sessions a keystroke broadcast would reach now: every one that answers its pipe.</summary>
    public IReadOnlyList<RosterEntry> PreviewBroadcast(IReadOnlyList<RosterEntry> roster) => roster.Where(e => !e.IsStale).ToList();

    /// <summary>One command to every recipient. With <paramref name="useRelay"/> and the All target the
    /// first session fans it out through the payload relay instead, as one send.</summary>
    public CommandSendResult Send(IReadOnlyList<RosterEntry> roster, CommandTarget target, string command, bool useRelay = false)
    {
        var to = Resolve(roster, target);
        if (to.Count == 0) return new CommandSendResult { Error = RouterText.NoRecipients(_text, target.Kind) };
        if (useRelay && target.Kind == CommandTargetKind.All)
            return new CommandSendResult { Items = [Call(to[0], c => c.Relay("all", command))] };
        return new CommandSendResult { Items = to.Select(e => Call(e, c => c.Exec(command))).ToList() };
    }

    /// <summary>Lines typed by one session, in order (fan-out lines like <c>oc !c -Verb all</c> name their
    /// recipients themselves); one answer per line.</summary>
    public CommandSendResult SendLines(RosterEntry entry, params IReadOnlyList<string> lines)
        => new() { Items = lines.Select(l => Call(entry, c => c.Exec(l))).ToList() };

    /// <summary>Presses the steps on every recipient in order; one answer per recipient, failed at
    /// the first step it did not take.</summary>
    public CommandSendResult BroadcastKeystrokes(IReadOnlyList<RosterEntry> roster, CommandTarget target, IReadOnlyList<Keystroke> steps)
    {
        var to = Resolve(roster, target);
        if (to.Count == 0) return new CommandSendResult { Error = RouterText.NoRecipients(_text, target.Kind) };
        return new CommandSendResult
        {
            Items = to.Select(e => Call(e, c =>
            {
                VALNOTRA.Control.ControlResponse r = VALNOTRA.Control.ControlResponse.Okay();
                foreach (var k in steps)
                    if (!(r = c.Press(KeyText(k), ModeText(k.Action))).Ok) break;
                return r;
            })).ToList(),
        };
    }

    private CommandSendItem Call(RosterEntry e, Func<ISessionControl, VALNOTRA.Control.ControlResponse> send)
    {
        try
        {
            var r = send(_controlFor(e.Pid));
            return new CommandSendItem(e.Pid, e.SessionName, r.Ok, r.Ok ? LocFormat.Text(_text, "Router_ItemSent", "sent") : r.Error ?? LocFormat.Text(_text, "Router_ItemError", "error"));
        }
        catch (Exception ex) { return new CommandSendItem(e.Pid, e.SessionName, false, ex.Message); }
    }

    /// <summary>"ctrl+alt+shift+win+" then the key: a letter or digit, f1-f24, else its virtual-key number.</summary>
    internal static string KeyText(Keystroke k)
    {
        var m = k.Modifiers;
        string key = k.Key switch
        {
            >= 0x30 and <= 0x39 or >= 0x41 and <= 0x5A => ((char)k.Key).ToString().ToLowerInvariant(),
            >= 0x70 and <= 0x87 => "f" + (k.Key - 0x6F),
            _ => k.Key.ToString(System.Globalization.CultureInfo.InvariantCulture),
        };
        return (m.HasFlag(KeyModifiers.Ctrl) ? "ctrl+" : "") + (m.HasFlag(KeyModifiers.Alt) ? "alt+" : "")
             + (m.HasFlag(KeyModifiers.Shift) ? "shift+" : "") + (m.HasFlag(KeyModifiers.Win) ? "win+" : "") + key;
    }

    private static string ModeText(InputAction a) => a switch { InputAction.Down => "down", InputAction.Up => "up", _ => "tap" };
}
