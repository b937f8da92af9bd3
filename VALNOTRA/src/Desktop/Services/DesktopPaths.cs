namespace VALNOTRA.Desktop.Services;

/// <summary>
/// The static face of the desktop's folders: data files through <see cref="DesktopDataPaths"/>
/// (honouring its override), the log folder with its fallbacks, and the log files in it.
/// </summary>
public static class DesktopPaths
{
    public const string DesktopLogName = "desktop.log";
    public const string SelfTestLogName = "selftest.log";

    private static readonly Lazy<LogDirChoice> Choice = new(() => ChooseLogDir(DataDir, IsWritable));

    public static string DataDir => DesktopDataPaths.FromEnvironment().DataDir;

    public static string DataFile(string name) => DesktopDataPaths.FromEnvironment().File(name);

    /// <summary>Where the desktop log goes, and why; chosen once per process.</summary>
    public static LogDirChoice LogDirChoice => Choice.Value;

    public static string LogDir => LogDirChoice.Dir;

    public static string DesktopLog => Path.Combine(LogDir, DesktopLogName);

    public static string SelfTestLog => Path.Combine(LogDir, SelfTestLogName);

    /// <summary>
    /// The data folder's logs first; when it cannot be written, the user's temp folder, then the
    /// install folder. A fallback carries the first failure as its detail.
    /// </summary>
    internal static LogDirChoice ChooseLogDir(string dataDir, Func<string, string?> writable)
    {
        var data = Path.Combine(dataDir, "logs");
        var err = writable(data);
        if (err is null) return new LogDirChoice(data, LogDirReason.DataFolder, "", false);
        var temp = Path.Combine(Path.GetTempPath(), "GarteTro", "logs");
        if (writable(temp) is null) return new LogDirChoice(temp, LogDirReason.UserTemp, err, true);
        return new LogDirChoice(Path.Combine(AppContext.BaseDirectory, "logs"), LogDirReason.InstallFolder, err, true);
    }

    /// <summary>Null when a file can be created in <paramref name="dir"/>, else the reason.</summary>
    private static string? IsWritable(string dir)
    {
        try
        {
            Directory.CreateDirectory(dir);
            var probe = Path.Combine(dir, ".write-probe");
            File.WriteAllText(probe, "");
            File.Delete(probe);
            return null;
        }
        catch (Exception ex) { return ex.Message; }
    }
}
