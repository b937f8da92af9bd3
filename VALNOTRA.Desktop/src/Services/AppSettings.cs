using System.Text.Json;

namespace VALNOTRA.Desktop.Services;

/// <summary>The desktop app's own switches (general, logs, diagnostics, tray, automation).</summary>
public sealed class AppSettings
{
    /// <summary>Seconds to wait between two characters of a launch.</summary>
    public static readonly double[] WaitChoices = { 0, 1.5, 5, 15 };

    /// <summary>Days of logs kept.</summary>
    public static readonly int[] KeepLogsChoices = { 3, 7, 14, 30 };

    public double WaitBetweenCharactersSec { get; set; } = 1.5;
    public bool CloseClientsOnExit { get; set; }
    public bool StartWithWindows { get; set; }
    public bool CloseToTray { get; set; }
    public bool CloseToTrayNoticeShown { get; set; }
    public string LogDetail { get; set; } = "normal";
    public int KeepLogsDays { get; set; } = 14;
    public bool SendDiagnostics { get; set; } = true;
    public bool SaveCrashDumps { get; set; }
    public bool AutomationServerEnabled { get; set; }
    public string ReportUrl { get; set; } = "";

    public int WaitBetweenCharactersMs => (int)Math.Round(WaitBetweenCharactersSec * 1000);

    public bool IsDetailedLog => LogDetail == "detailed";

    public void ResetToDefaults() => CopyFrom(new AppSettings());

    /// <summary>Takes <paramref name="d"/>'s values into this shared instance (a reset's defaults, an import's file).</summary>
    public void CopyFrom(AppSettings d)
    {
        WaitBetweenCharactersSec = d.WaitBetweenCharactersSec;
        CloseClientsOnExit = d.CloseClientsOnExit;
        StartWithWindows = d.StartWithWindows;
        CloseToTray = d.CloseToTray;
        LogDetail = d.LogDetail;
        KeepLogsDays = d.KeepLogsDays;
        SendDiagnostics = d.SendDiagnostics;
        SaveCrashDumps = d.SaveCrashDumps;
        AutomationServerEnabled = d.AutomationServerEnabled;
        ReportUrl = d.ReportUrl;
    }
}

/// <summary>Loads and saves <see cref="AppSettings"/> as JSON in the data folder.</summary>
public sealed class AppSettingsStore
{
    public static string DefaultPath => DesktopPaths.DataFile("app-settings.json");

    private readonly string _path;
    private bool _saveBlocked;

    public AppSettingsStore(string? path = null) => _path = string.IsNullOrWhiteSpace(path) ? DefaultPath : path;

    public AppSettings Load()
    {
        try
        {
            if (!File.Exists(_path)) return new AppSettings();
            return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(_path)) ?? new AppSettings();
        }
        catch (Exception ex)
        {
            // An unreadable file is set aside; if that fails it is not overwritten this session.
            _saveBlocked = !StoreFile.SetAside(_path, ex);
            return new AppSettings();
        }
    }

    public void Save(AppSettings settings)
    {
        if (_saveBlocked) return;
        StoreFile.WriteAtomic(_path, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
    }
}
