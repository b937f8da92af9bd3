using Microsoft.Win32;

namespace VALNOTRA.Desktop.Services;

// Login autostart via HKCU Run. Per-user, no admin. The caller decides whether it is on; the Run
// entry starts the app and nothing more.
public sealed class StartupRegistration
{
    public const string DefaultKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>The autostart value name.</summary>
    public const string DefaultValueName = "GarteTro";

    /// <summary>The earlier value name — still honored as enabled so an existing entry keeps
    /// working, and removed whenever the current value is written or cleared.</summary>
    public const string LegacyValueName = "GarteTro Control";

    private readonly string _keyPath;
    private readonly string _valueName;

    public StartupRegistration(string keyPath = DefaultKeyPath, string valueName = DefaultValueName)
    {
        _keyPath = keyPath;
        _valueName = valueName;
    }

    /// <summary>
    /// Only a non-empty string value counts. An empty string or a value of another kind reads as
    /// absent.
    /// </summary>
    private static bool Has(RegistryKey? k, string name) => k?.GetValue(name) is string s && s.Length > 0;

    public bool IsEnabled()
    {
        if (!OperatingSystem.IsWindows()) return StandInStartup.IsEnabled(_valueName);
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(_keyPath);
            // The legacy name is honored only under the default value name, so a custom name never
            // picks up the default's old entry. A missing key reads as disabled.
            return Has(k, _valueName) || (_valueName == DefaultValueName && Has(k, LegacyValueName));
        }
        catch { return false; }
    }

    /// <summary>Returns false (fail soft, no exception) if the registry write is refused.</summary>
    public bool Set(bool enabled, string exePath)
    {
        if (!OperatingSystem.IsWindows()) return StandInStartup.Set(_valueName, enabled, exePath);
        try
        {
            // Creates the key if it is missing and opens it writable.
            using var k = Registry.CurrentUser.CreateSubKey(_keyPath, true);
            if (enabled)
            {
                // A blank path is refused before any value is written or deleted.
                if (string.IsNullOrWhiteSpace(exePath)) return false;
                // Quoted so a path containing spaces is read as one command at login.
                k.SetValue(_valueName, $"\"{exePath}\"");
                // Retire the superseded name so only one entry remains.
                if (_valueName == DefaultValueName) k.DeleteValue(LegacyValueName, false);
            }
            else
            {
                // Removing a value that is absent is not an error here.
                k.DeleteValue(_valueName, false);
                if (_valueName == DefaultValueName) k.DeleteValue(LegacyValueName, false);
            }
            return true;
        }
        catch { return false; }
    }
}
