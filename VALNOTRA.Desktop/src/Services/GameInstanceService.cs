using System.Text.Json;
using VALNOTRA.Desktop.Models;

namespace VALNOTRA.Desktop.Services;

/// <summary>
/// Holds the game install settings (<see cref="GlobalConfig"/>: game exe, payload, launch
/// arguments) for the app, saves them in the data folder, and writes the app's game-side log lines.
/// </summary>
public sealed class GameInstanceService
{
    public static string DefaultPath => DesktopPaths.DataFile("config.json");

    private readonly string _path;

    public GameInstanceService(string? path = null)
    {
        _path = string.IsNullOrWhiteSpace(path) ? DefaultPath : path;
        Config = Load(_path);
    }

    public GlobalConfig Config { get; }

    public string Path => _path;

    /// <summary>Takes the saved file's values into the shared <see cref="Config"/> (a settings import wrote it).</summary>
    public void Reload()
    {
        var c = Load(_path);
        (Config.GameExePath, Config.LaunchArgs, Config.NativeDllPath, Config.Ordinal) = (c.GameExePath, c.LaunchArgs, c.NativeDllPath, c.Ordinal);
    }

    public static void Log(string message) => DesktopLog.Default.Info("game", message);

    /// <summary>Saves the in-memory config to the data folder.</summary>
    public void SaveConfig()
    {
        try { StoreFile.WriteAtomic(_path, JsonSerializer.Serialize(Config, new JsonSerializerOptions { WriteIndented = true })); }
        catch (Exception ex) { Log("config save failed: " + ex.Message); }
    }

    private static GlobalConfig Load(string path)
    {
        try
        {
            if (File.Exists(path))
                return JsonSerializer.Deserialize<GlobalConfig>(File.ReadAllText(path)) ?? new GlobalConfig();
        }
        catch (Exception ex)
        {
            StoreFile.SetAside(path, ex);
        }
        return new GlobalConfig();
    }
}
