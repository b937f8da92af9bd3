// Stand-in for Windows UI Automation's provider side on the WinUI head: the automation peers of the
// window's shown controls. It serves the live element tree on the Unix socket "ys-desktop-uia.<user>"
// under TMPDIR (ys-mcp's stubs/Mcp/StandInUiAutomation.cs reads it), one JSON line each way, and carries an
// invoke back to the element on the UI thread. The tree is what the window shows: the shell's rail, its
// footer, the shown page and any dialog over it, visible elements only; a list's rows as the head's input
// makes them. Each element keeps one runtime id while it lives. Controls map as WinUI's peers do: a button
// invokes, a check box or switch toggles, a radio button or a row of a selectable list is selected (a row is
// a list item named by its first text), an entry or picker has a value, a view with a tap gesture takes a click.
using System.IO.Pipes;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;

namespace VALNOTRA.Desktop.Head;

public static class HeadlessAutomation
{
    public static string PipeName => "ys-desktop-uia." + Environment.UserName;

    private static readonly ConditionalWeakTable<Element, object> Ids = new();
    private static int _next, _serving;

    /// <summary>Starts serving the window's tree (once per process).</summary>
    public static void Serve()
    {
        if (Interlocked.Exchange(ref _serving, 1) == 1) return;
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var pipe = new NamedPipeServerStream(PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                await pipe.WaitForConnectionAsync();
                _ = Task.Run(() => AnswerAsync(pipe));
            }
        });
    }

    private static async Task AnswerAsync(NamedPipeServerStream pipe)
    {
        await using (pipe)
        {
            try
            {
                using var reader = new StreamReader(pipe);
                await using var writer = new StreamWriter(pipe) { AutoFlush = true };
                if (await reader.ReadLineAsync() is not { } line) return;
                var request = JsonNode.Parse(line)!;
                var answer = await Application.Current!.Dispatcher.DispatchAsync(() => Handle(request));
                await writer.WriteLineAsync(answer.ToJsonString());
            }
            catch (IOException) { }
        }
    }

    /// <summary>One request on the UI thread: the tree, or an action on a live element by its runtime id.</summary>
    private static JsonObject Handle(JsonNode request)
    {
        var window = Application.Current?.Windows.FirstOrDefault();
        var op = (string?)request["op"];
        if (op == "tree") return window is null ? new JsonObject() : new JsonObject { ["root"] = Node(window) };
        var id = (int?)request["id"];
        var e = window is null ? null : Walk(window).FirstOrDefault(x => Ids.TryGetValue(x, out var v) && (int)v == id);
        var ok = e is not null && (op == "scroll" ? ScrollTo(e) : Act(e, (string?)request["how"]));
        return new JsonObject { ["ok"] = ok };
    }

    private static IEnumerable<Element> Kids(Element e)
    {
        IEnumerable<Element?> kids = e switch
        {
            Window w => [w.Page, .. w.Navigation.ModalStack.Where(m => m != (w.Page as Shell)?.CurrentPage)], // the shell shows its own
            Shell s => [s.FlyoutContent as Element, s.FlyoutFooter as Element, s.CurrentPage],
            ItemsView l => HeadlessInput.Children(l), // its rows, as the head's input makes them
            _ => ((IVisualTreeElement)e).GetVisualChildren().OfType<Element>(),
        };
        return kids.OfType<Element>().Where(k => k is not VisualElement { IsVisible: false });
    }

    private static IEnumerable<Element> Walk(Element e) => Kids(e).SelectMany(Walk).Prepend(e);

    private static JsonObject Node(Element e)
    {
        var patterns = new JsonArray();
        if (e is IButtonController) patterns.Add("Invoke");
        if (e is CheckBox or Switch) patterns.Add("Toggle");
        if (e is RadioButton || e.Parent is SelectableItemsView { SelectionMode: not SelectionMode.None }) patterns.Add("SelectionItem");
        if (e is View v && v.GestureRecognizers.OfType<TapGestureRecognizer>().Any()) patterns.Add("ClickablePoint");
        return new JsonObject
        {
            ["id"] = (int)Ids.GetValue(e, _ => Interlocked.Increment(ref _next)),
            ["aid"] = e.AutomationId,
            ["name"] = SemanticProperties.GetDescription(e) ?? e switch
            {
                Window w => w.Title ?? (w.Page as Shell)?.Title,
                Page p => p.Title,
                View when e.Parent is ItemsView => Walk(e).OfType<Label>().Select(l => l.FormattedText?.ToString() ?? l.Text).FirstOrDefault(t => !string.IsNullOrEmpty(t)),
                Button x => x.Text,
                Label x => x.FormattedText?.ToString() ?? x.Text,
                RadioButton x => x.Content as string,
                Entry x => x.Placeholder,
                Editor x => x.Placeholder,
                Picker x => x.Title,
                _ => null,
            },
            ["type"] = "ControlType." + e switch
            {
                Window => "Window",
                Page or ScrollView => "Pane",
                View when e.Parent is ItemsView => "ListItem",
                Button or ImageButton or Switch => "Button",
                Label => "Text",
                Entry or Editor or SearchBar => "Edit",
                CheckBox => "CheckBox",
                RadioButton => "RadioButton",
                Picker => "ComboBox",
                Slider => "Slider",
                Image => "Image",
                ItemsView => "List",
                Layout or ContentView or Border => "Group",
                _ => "Custom",
            },
            ["value"] = e switch
            {
                InputView x => x.Text,
                Picker x => x.SelectedItem?.ToString(),
                CheckBox x => x.IsChecked ? "On" : "Off",
                Switch x => x.IsToggled ? "On" : "Off",
                Slider x => x.Value.ToString(System.Globalization.CultureInfo.InvariantCulture),
                _ => null,
            },
            ["patterns"] = patterns,
            ["children"] = new JsonArray(Kids(e).Select(k => (JsonNode)Node(k)).ToArray()),
        };
    }

    /// <summary>What the pattern does to the control; false when it is disabled or does not offer it.</summary>
    private static bool Act(Element e, string? how)
    {
        if (e is VisualElement { IsEnabled: false }) return false;
        switch (how, e)
        {
            case ("Invoke", IButtonController b):
                b.SendClicked();
                return true;
            case ("Toggle", CheckBox c):
                c.IsChecked = !c.IsChecked;
                return true;
            case ("Toggle", Switch s):
                s.IsToggled = !s.IsToggled;
                return true;
            case ("SelectionItem", RadioButton r):
                r.IsChecked = true;
                return true;
            case ("SelectionItem", _):
                return HeadlessInput.Select(e);
            case ("ClickablePoint", View v):
                var taps = v.GestureRecognizers.OfType<TapGestureRecognizer>().ToList();
                // The recognizer's own tap (command and Tapped event); MAUI keeps it internal.
                var send = typeof(TapGestureRecognizer).GetMethod("SendTapped", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                foreach (var t in taps) send?.Invoke(t, send.GetParameters().Length == 1 ? [v] : [v, null]);
                return taps.Count > 0 && send is not null;
            default:
                return false;
        }
    }

    private static bool ScrollTo(Element e)
    {
        for (var p = e.Parent; p is not null; p = p.Parent)
            if (p is ScrollView s && e is View v)
            {
                _ = s.ScrollToAsync(v, ScrollToPosition.MakeVisible, false);
                break;
            }
        return true;
    }
}
