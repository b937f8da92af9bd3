using Microsoft.Win32;
using VALNOTRA.Control.Relay;

namespace VALNOTRA.Control.Install
{
    /// <summary>
    /// Reads one registry string value.
    /// </summary>
    public interface IRegistryValueReader
    {
        string ReadString(RegistryHiveKind hive, string subKey, string valueName);
    }

    public enum RegistryHiveKind
    {
        CurrentUser,
        LocalMachine,
    }

    /// <summary>The reason for skipping a launch.</summary>
    public enum LaunchPreflightFailure
    {
        /// <summary>
        /// None means there is no reason to skip.
        /// </summary>
        None,
        GameExeMissing,
        PayloadDllMissing,
        PayloadBundleIncomplete,
    }
}
