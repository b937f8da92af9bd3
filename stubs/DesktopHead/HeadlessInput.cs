// Stand-in for the user's mouse on the Windows head's screen and tray, and for the Windows file
// dialog: lines on standard input run on the UI thread.
//   tray                          list the tray menu          tray <Action> [arg] [arg2]  click an entry
//   go <route>                    open a tab or page          run <Command> [arg]         a command of the shown page's view model
//   press <button text>           a button of the open dialog pick <file>                 the next file the file dialog returns
//   show <Property[.Property]>    a value of the shown page's view model
//   set <Property> <value>        a box or a choice of the shown page's view model
using System.Reflection;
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
            case "show":
                Console.WriteLine($"{rest} = {rest.Split('.').Aggregate(page?.BindingContext, (o, p) => o?.GetType().GetProperty(p)?.GetValue(o))}");
                break;
            case "set":
                var (pname, text) = (rest.Split(' ', 2)[0], rest.Split(' ', 2).ElementAtOrDefault(1) ?? "");
                var prop = page?.BindingContext?.GetType().GetProperty(pname);
                if (prop is null) Console.WriteLine($"no property {pname} on {page?.BindingContext?.GetType().Name}");
                else prop.SetValue(page!.BindingContext, Convert.ChangeType(text, prop.PropertyType, System.Globalization.CultureInfo.InvariantCulture));
                break;
            case "press":
                var button = page is null ? null : Buttons(page).FirstOrDefault(b => string.Equals(b.Text, rest, StringComparison.OrdinalIgnoreCase));
                if (button is null) Console.WriteLine("no button " + rest);
                else ((IButtonController)button).SendClicked();
                break;
            case "pick":
                Picker.Next = rest;
                break;
            default:
                Console.WriteLine("unknown input: " + verb);
                break;
        }
    }

    private static IEnumerable<Button> Buttons(Element root) =>
        (root is Button b ? [b] : Array.Empty<Button>()).Concat(root.LogicalChildren.OfType<Element>().SelectMany(Buttons));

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
