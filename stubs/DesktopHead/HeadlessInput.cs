// Stand-in for the user's mouse and keyboard on the Windows head's screen and tray, and for the
// Windows file dialog: lines on standard input run on the UI thread. The controls are those the
// open popup/dialog (else the shown page) shows: visible ones, list rows made from their templates.
//   tray                          list the tray menu          tray <Action> [arg] [arg2]  click an entry
//   go <route>                    open a tab or page          run <Command> [arg]         a command of the shown page's view model
//   press <text> [n]              the n-th visible button     pick <file>                 the next file the file dialog returns
//   type <n|placeholder> <text>   fill the n-th entry/editor (or the one with that placeholder, name or label)
//   tick <label> [on|off]         the check box or switch beside that label (no on/off: flip it)
//   tap <text>                    the row or item showing that text (its tap, its list selection, a picker's choice)
//   show <Property[.Property]>    a value of the shown page's view model (Rows[1].Name: an index into a list)
//   show                          the texts, [buttons] and <boxes> shown
//   set <Property> <value>        a box or a choice of the shown page's view model
using System.Collections;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using VALNOTRA.Desktop.Services;

namespace VALNOTRA.Desktop.Head;

public static class HeadlessInput
{
    private static readonly PickedFile Picker = new();

    /// <summary>Makes the file dialog the one <c>pick</c> answers (MAUI keeps its setter internal).</summary>
    public static void Install() =>
        typeof(FilePicker).GetMethod("SetDefault", BindingFlags.Static | BindingFlags.NonPublic)?.Invoke(null, [Picker]);

    /// <summary>Runs one input line; what it did (or why not) goes to standard output.</summary>
    public static async Task RunAsync(string line)
    {
        var parts = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return;
        string verb = parts[0], rest = parts.Length > 1 ? parts[1].Trim() : "";
        var shell = Shell.Current;
        var page = shell?.Navigation.ModalStack.LastOrDefault() ?? shell?.Navigation.NavigationStack.LastOrDefault()
            ?? (shell?.CurrentItem?.CurrentItem?.CurrentItem as IShellContentController)?.GetOrCreateContent();
        switch (verb)
        {
            case "tray":
                var tray = HeadlessPlatform.Current?.Services.GetRequiredService<TrayService>();
                if (tray is null) break;
                var args = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (args.Length == 0)
                    foreach (var e in tray.Menu().SelectMany(e => e.Children is { } c ? [e, .. c] : new[] { e }))
                        Console.WriteLine($"  {e.Kind} {e.Action} {e.Text} {e.Detail}{(e.Checked ? " [x]" : "")} {e.Arg} {e.Arg2}");
                else if (!Enum.TryParse<TrayAction>(args[0], true, out var action)
                         || !tray.Choose(action, args.ElementAtOrDefault(1) ?? "", args.ElementAtOrDefault(2) ?? ""))
                    Console.WriteLine("no such tray entry: " + rest);
                break;
            case "go" when shell is not null:
                await shell.GoToAsync(rest);
                Console.WriteLine("shown: " + (shell.Navigation.NavigationStack.LastOrDefault()
                    ?? (shell.CurrentItem?.CurrentItem?.CurrentItem as IShellContentController)?.GetOrCreateContent())?.GetType().Name);
                break;
            case "run":
                var name = rest.Split(' ', 2)[0];
                var cmd = page?.BindingContext?.GetType().GetProperty(name)?.GetValue(page.BindingContext) as ICommand;
                object? arg = rest.Length > name.Length ? rest[(name.Length + 1)..] : null;
                if (cmd is null) Console.WriteLine($"no command {name} on {page?.BindingContext?.GetType().Name}");
                else if (cmd is CommunityToolkit.Mvvm.Input.IAsyncRelayCommand a) _ = a.ExecuteAsync(arg);
                else cmd.Execute(arg);
                break;
            case "show" when rest == "":
                foreach (var e in Shown(page))
                    if (e switch { Label l => l.FormattedText?.ToString() ?? l.Text, Button b => $"[{Name(b)}]", InputView i => $"<{i.Text}|{i.Placeholder}>",
                                 Picker p => $"{p.Title} ‹{p.SelectedItem}› ({string.Join(", ", p.Items)})", _ => null } is { Length: > 0 } t)
                        Console.WriteLine("  " + t);
                break;
            case "show":
                Console.WriteLine($"{rest} = {rest.Split('.').Aggregate(page?.BindingContext, Member)}");
                break;
            case "set":
                var (pname, text) = (rest.Split(' ', 2)[0], rest.Split(' ', 2).ElementAtOrDefault(1) ?? "");
                var prop = page?.BindingContext?.GetType().GetProperty(pname);
                if (prop is null) Console.WriteLine($"no property {pname} on {page?.BindingContext?.GetType().Name}");
                else prop.SetValue(page!.BindingContext, Convert.ChangeType(text, prop.PropertyType, System.Globalization.CultureInfo.InvariantCulture));
                break;
            case "press":
                var words = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                var buttons = Shown(page).OfType<Button>().ToList();
                var k = 1;
                var byN = words.Length > 1 && int.TryParse(words[^1], out k) && !buttons.Any(b => Is(Name(b), rest));
                var (label, nth) = byN ? (string.Join(' ', words[..^1]), k) : (rest, 1);
                var button = buttons.Where(b => Is(Name(b), label)).ElementAtOrDefault(nth - 1);
                if (button is null) Console.WriteLine($"no button {label} ({nth}); shown: {string.Join(" | ", buttons.Select(Name))}");
                else if (!button.IsEnabled) Console.WriteLine($"button {label} is disabled");
                else { ((IButtonController)button).SendClicked(); Console.WriteLine("pressed " + label); }
                break;
            case "type":
                var all = Shown(page).ToList();
                var inputs = all.OfType<InputView>().ToList();
                var tw = rest.Split(' ');
                InputView? Named(string name) => inputs.FirstOrDefault(e => Is(e.Placeholder, name) || Is(SemanticProperties.GetDescription(e), name))
                    ?? all.Where(e => e is Label l && Is(l.Text, name)).Select(l => Beside(l, all, e => e is InputView)).FirstOrDefault() as InputView;
                var took = int.TryParse(tw[0], out var n) ? 1 : Enumerable.Range(1, tw.Length).Reverse().FirstOrDefault(w => Named(string.Join(' ', tw[..w])) is not null);
                var box = n > 0 ? inputs.ElementAtOrDefault(n - 1) : took > 0 ? Named(string.Join(' ', tw[..took])) : null;
                var typed = string.Join(' ', tw[Math.Max(took, 1)..]);
                if (box is null) Console.WriteLine($"no entry {tw[0]} ({inputs.Count} shown)");
                else { box.Text = typed; Console.WriteLine($"typed into {string.Join(' ', tw[..Math.Max(took, 1)])}: {typed}"); }
                break;
            case "tick":
                var on = rest.EndsWith(" on") ? true : rest.EndsWith(" off") ? false : (bool?)null;
                var tlabel = on is null ? rest : rest[..rest.LastIndexOf(' ')];
                var shown = Shown(page).ToList();
                var toggle = shown.FirstOrDefault(e => e is CheckBox or Switch && Is(SemanticProperties.GetDescription(e), tlabel))
                    ?? shown.Where(e => e is Label l && Is(l.Text, tlabel)).Select(l => Beside(l, shown, e => e is CheckBox or Switch)).FirstOrDefault(t => t is not null);
                if (toggle is CheckBox cb) cb.IsChecked = on ?? !cb.IsChecked;
                else if (toggle is Switch sw) sw.IsToggled = on ?? !sw.IsToggled;
                var state = toggle switch { CheckBox c => c.IsChecked, Switch t => t.IsToggled, _ => (bool?)null };
                Console.WriteLine(state is null ? "no check box or switch by " + tlabel : $"{tlabel}: {(state.Value ? "on" : "off")}");
                break;
            case "tap":
                Console.WriteLine(Tap(Shown(page).ToList(), rest) ?? "nothing shows " + rest);
                break;
            case "pick":
                Picker.Next = rest;
                break;
            default:
                Console.WriteLine("unknown input: " + verb);
                break;
        }
    }

    private static readonly ConditionalWeakTable<ItemsView, Dictionary<object, View>> Rows = new();

    /// <summary>A button's text, or for an icon button its accessible name.</summary>
    private static string? Name(Button b) => string.IsNullOrEmpty(b.Text) ? SemanticProperties.GetDescription(b) : b.Text;

    private static bool Is(string? shown, string text) => string.Equals(shown?.Trim(), text.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>A property of <paramref name="o"/>, then the n-th item of it for <c>Name[n]</c>.</summary>
    private static object? Member(object? o, string step)
    {
        var m = Regex.Match(step, @"^(\w*)(?:\[(\d+)\])?$");
        if (m.Groups[1].Value != "") o = o?.GetType().GetProperty(m.Groups[1].Value)?.GetValue(o);
        return m.Groups[2].Success && o is IEnumerable list ? list.Cast<object?>().ElementAtOrDefault(int.Parse(m.Groups[2].Value)) : o;
    }

    /// <summary>What a user sees of <paramref name="root"/>, in order: visible elements only; a list's
    /// rows as <see cref="Children"/> makes them.</summary>
    private static IEnumerable<Element> Shown(Element? root)
    {
        if (root is null || root is VisualElement { IsVisible: false }) return [];
        return new[] { root }.Concat(Children(root).SelectMany(Shown));
    }

    /// <summary>The children of <paramref name="root"/>; a list's rows are made from its item template the
    /// first time (as the platform list would).</summary>
    internal static IEnumerable<Element> Children(Element root)
    {
        if (root is not ItemsView { ItemsSource: { } items, ItemTemplate: { } template } list) return root.LogicalChildren.OfType<Element>();
        var made = Rows.GetValue(list, _ => new(ReferenceEqualityComparer.Instance));
        return items.OfType<object>().Select(item =>
        {
            if (made.TryGetValue(item, out var row)) return row;
            row = (View)(template is DataTemplateSelector s ? s.SelectTemplate(item, list) : template).CreateContent();
            row.BindingContext = item;
            list.AddLogicalChild(row);
            return made[item] = row;
        }).ToList();
    }

    /// <summary>The control nearest <paramref name="label"/> (one after it before one before it) in the smallest layout holding both.</summary>
    private static Element? Beside(Element label, List<Element> shown, Func<Element, bool> kind)
    {
        var at = shown.IndexOf(label);
        for (var box = label.Parent; box is not null; box = box.Parent)
            if (Shown(box).Where(kind).MinBy(e => Math.Abs(shown.IndexOf(e) - at) + (shown.IndexOf(e) < at ? 0.5 : 0)) is { } t) return t;
        return null;
    }

    /// <summary>Clicks what shows <paramref name="text"/> (exactly, else containing it): the nearest tap
    /// gesture above it, else its list row's selection; else a picker's choice of that text.</summary>
    private static string? Tap(List<Element> shown, string text)
    {
        string? Text(Element e) => e is Label l ? l.FormattedText?.ToString() ?? l.Text : null;
        var hits = shown.Where(e => Is(Text(e), text)).Concat(shown.Where(e => Text(e)?.Contains(text, StringComparison.OrdinalIgnoreCase) == true));
        foreach (var hit in hits)
            for (Element? e = hit; e is not null; e = e.Parent)
            {
                if (e is View v && v.GestureRecognizers.OfType<TapGestureRecognizer>().OrderBy(t => t.NumberOfTapsRequired).FirstOrDefault() is { } tap)
                {
                    typeof(TapGestureRecognizer).GetMethod("SendTapped", BindingFlags.Instance | BindingFlags.NonPublic)!
                        .Invoke(tap, [v, null]);
                    return "tapped " + Text(hit);
                }
                if (Select(e)) return "selected " + Text(hit);
            }
        foreach (var near in new Func<string, bool>[] { i => Is(i, text), i => i.Contains(text, StringComparison.OrdinalIgnoreCase) })
            if (shown.OfType<Picker>().FirstOrDefault(p => p.Items.Any(near)) is { } picker)
                return "chose " + picker.Items[picker.SelectedIndex = picker.Items.ToList().FindIndex(i => near(i))];
        return null;
    }

    /// <summary>Selects the item of a list row (false when <paramref name="row"/> is none of a selectable list).</summary>
    internal static bool Select(Element row)
    {
        if (row.Parent is not SelectableItemsView { SelectionMode: not SelectionMode.None } list || row.BindingContext is not { } item) return false;
        if (list.SelectionMode == SelectionMode.Single) list.SelectedItem = item;
        else if (!list.SelectedItems.Contains(item)) list.SelectedItems.Add(item);
        return true;
    }

    private sealed class PickedFile : IFilePicker
    {
        public string? Next;

        public Task<FileResult?> PickAsync(PickOptions? options = null)
        {
            var path = Interlocked.Exchange(ref Next, null);
            Console.WriteLine(path is null ? "file dialog: cancelled (no pick given)" : "file dialog: " + path);
            return Task.FromResult(path is null ? null : new FileResult(path));
        }

        public async Task<IEnumerable<FileResult?>> PickMultipleAsync(PickOptions? options = null) => [await PickAsync(options)];
    }
}
