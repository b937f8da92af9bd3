using System.Text.Json;
using VALNOTRA.Desktop.Services;

namespace VALNOTRA.Desktop.Diagnostics.Install;

/// <summary>What the install remembers between runs (install.json in the data folder).</summary>
public sealed class InstallIdentityState
{
    public string InstallId { get; set; } = "";
    public string FirstStart { get; set; } = "";
    public string Version { get; set; } = "";
    public string PrevVersion { get; set; } = "";
    public string ClientsDay { get; set; } = "";
    public int ClientsMax { get; set; }
    public string LastCheckInDay { get; set; } = "";
}

/// <summary>Loads and saves <see cref="InstallIdentityState"/>; a missing or unreadable file is a new install.</summary>
public sealed class InstallIdentityStore
{
    readonly string _path;

    public InstallIdentityStore(string? path = null) => _path = path ?? DesktopPaths.DataFile("install.json");

    public (InstallIdentityState State, bool IsNew) Load()
    {
        try
        {
            if (File.Exists(_path) && JsonSerializer.Deserialize<InstallIdentityState>(File.ReadAllText(_path)) is { } s)
                return (s, false);
        }
        catch { }
        return (new InstallIdentityState(), true);
    }

    public void Save(InstallIdentityState state)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
            File.WriteAllText(_path + ".tmp", JsonSerializer.Serialize(state));
            File.Move(_path + ".tmp", _path, true);
        }
        catch { }
    }
}

/// <summary>Run facts the app knows itself.</summary>
public sealed record AppFacts(string Version, string Channel, string Locale, string InstallKind);

/// <summary>One-way hashes of the machine ids, so the raw ids never leave the machine.</summary>
public static class MachineHash
{
    public static string MgHash(string? machineGuid) => Hash("mg:", machineGuid);
    public static string HwHash(string? systemUuid) => Hash("hw:", systemUuid);

    static string Hash(string salt, string? value)
    {
        var v = (value ?? "").Trim().ToLowerInvariant();
        if (v.Length == 0) return "";
        return Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(salt + v)));
    }
}
