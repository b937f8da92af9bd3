// Stand-in off Windows for the Windows "Run" registry key (HKCU\...\CurrentVersion\Run) that starts
// the app at sign-in: an XDG autostart entry, ~/.config/autostart/<value name>.desktop.
namespace VALNOTRA.Desktop.Services;

public static class StandInStartup
{
    private static string FileOf(string valueName) => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "autostart", valueName + ".desktop");

    public static bool IsEnabled(string valueName) => File.Exists(FileOf(valueName));

    public static bool Set(string valueName, bool enabled, string exePath)
    {
        try
        {
            var file = FileOf(valueName);
            if (!enabled) { File.Delete(file); return true; }
            if (string.IsNullOrWhiteSpace(exePath)) return false;
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllText(file, $"[Desktop Entry]\nType=Application\nName={valueName}\nExec=\"{exePath}\"\n");
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }
}
