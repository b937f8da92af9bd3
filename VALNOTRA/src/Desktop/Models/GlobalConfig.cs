/*
 * Holds launch settings with settable defaults: the game executable path, extra arguments, a
 * native DLL path under Payload beside the application, and an ordinal number.
 */
namespace VALNOTRA.Desktop.Models;

public sealed class GlobalConfig
{
    private static string ResolveDefaultNativeDll()
        => Path.Combine(AppContext.BaseDirectory, "Payload", "VALNOTRA.Native.dll");

    public string GameExePath { get; set; } = VALNOTRA.Control.Install.Eq2InstallPathDefaults.ResolveDefaultGameExe();

    public string LaunchArgs { get; set; } = "";
    public string NativeDllPath { get; set; } = ResolveDefaultNativeDll();
    public ushort Ordinal { get; set; } = 4920;
}
