namespace VALNOTRA.Desktop.Services;

/// <summary>
/// Client-lost / not-responding alert toasts and auto-relaunch combination. Default auto-relaunch is
/// OFF.
/// </summary>
public sealed class AlertSettings
{
    /// <summary>Pop up a toast when a session is newly LOST or once per episode goes NOT RESPONDING.</summary>
    public bool ToastsEnabled { get; set; } = true;
    /// <summary>Re-spawn a client that was LOST, as a brand-new process, under the same character.</summary>
    public bool AutoRelaunchEnabled { get; set; }
    /// <summary>Auto-relaunch cap: a character that hits this inside <see cref="RelaunchWindowMinutes"/> is given up on.</summary>
    public int MaxRelaunchAttempts { get; set; } = 3;
    /// <summary>
    /// The relaunch policy treats values below 1 as one minute.
    /// </summary>
    public int RelaunchWindowMinutes { get; set; } = 15;
}

public sealed class AlertSettingsStore
{
    private readonly string _path;

    public AlertSettingsStore(string? path = null) => _path = string.IsNullOrWhiteSpace(path) ? DefaultPath : path;

    public string Path => _path;

    public static string DefaultPath { get; } = DesktopPaths.DataFile("alert-settings.json");

    public AlertSettings Load()
    {
        try
        {
            // A missing file and a file holding the JSON literal null both give defaults.
            return System.IO.File.Exists(_path)
                ? System.Text.Json.JsonSerializer.Deserialize<AlertSettings>(System.IO.File.ReadAllText(_path)) ?? new AlertSettings()
                : new AlertSettings();
        }
        catch (System.Exception ex)
        {
            // same corrupt-file discipline as the other desktop stores: preserve the evidence, then
            // fall back to defaults for the READ path...
            _saveBlocked = !Services.StoreFile.SetAside(_path, ex);
            return new AlertSettings();
        }
    }

    /// <summary>
    /// ...but DO NOT SAVE over a file that failed to parse and could not be preserved. Otherwise a
    /// transient parse failure silently overwrites this account's alert settings.
    /// </summary>
    public void Save(AlertSettings s)
    {
        // The flag is set again on every failed Load. A later successful Load does not clear it,
        // so saves stay blocked for the rest of this instance's life unless a later failed Load
        // does manage to set the file aside.
        if (_saveBlocked) return;
        try
        {
            Services.StoreFile.WriteAtomic(_path,
                System.Text.Json.JsonSerializer.Serialize(s, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        }
        catch { /* settings persistence must never take the UI down */ }
    }

    // set once by the read path when the file failed to parse - see StoreFile.SetAside
    private bool _saveBlocked;
}
