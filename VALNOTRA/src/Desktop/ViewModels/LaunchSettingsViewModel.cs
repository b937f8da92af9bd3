using VALNOTRA.Desktop.Dialogs;
using VALNOTRA.Desktop.Localization;
using VALNOTRA.Desktop.Models;
using VALNOTRA.Desktop.Mvvm;

namespace VALNOTRA.Desktop.ViewModels;

/// <summary>
/// The launch settings block (game executable, launch arguments, payload DLL), shown in Settings
/// and in the setup guide; EditCmd edits them in a form and saves the global config.
/// </summary>
public sealed class LaunchSettingsViewModel : ObservableBase
{
    private readonly GlobalConfig _config;
    private readonly Action _save;
    private readonly IDialogService _dialogs;
    private readonly Action? _saved;
    private readonly Func<string, string>? _text;
    private string _gameExePath = "";

    public LaunchSettingsViewModel(GlobalConfig config, Action save, IDialogService dialogs,
        Action? saved = null, Func<string, string>? text = null)
    {
        _config = config;
        _save = save;
        _dialogs = dialogs;
        _saved = saved;
        _text = text;
        EditCmd = new Cmd(EditAsync);
        Refresh();
    }

    private string T(string key, string english) => LocFormat.Text(_text, key, english);

    public string GameExePath { get => _gameExePath; private set => Set(ref _gameExePath, value); }

    public Cmd EditCmd { get; }

    /// <summary>Re-read the config, which other screens may have changed.</summary>
    public void Refresh() => GameExePath = _config.GameExePath;

    private async Task EditAsync()
    {
        var got = await _dialogs.ShowFormAsync(new FormRequest
        {
            Title = T("LaunchSet_Title", "Launch settings"),
            Fields =
            [
                new FormField { Key = "exe", Label = T("LaunchSet_Exe", "Game / loader executable"), Value = _config.GameExePath },
                new FormField { Key = "args", Label = T("LaunchSet_Args", "Launch arguments"), Value = _config.LaunchArgs },
                new FormField { Key = "dll", Label = T("LaunchSet_Dll", "Native payload DLL"), Value = _config.NativeDllPath },
            ],
        });
        if (got is null) return;
        _config.GameExePath = got.Get("exe");
        _config.LaunchArgs = got.Get("args");
        _config.NativeDllPath = got.Get("dll");
        _save();
        Refresh();
        _saved?.Invoke();
    }
}
