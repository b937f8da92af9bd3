using System.Text.Json;
using VALNOTRA.Desktop.Services;

namespace VALNOTRA.Desktop.RemoteLink;

public sealed class RemoteLinkSettingsStore
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private readonly string _path;
    // An unreadable file could not be set aside: keep defaults in memory and never overwrite it.
    private bool _saveBlocked;
    /// <summary>
    /// Returns true only when the name was replaced, so callers know to save. The check trims and
    /// ignores case, so " MyPC " matches hostname "MYPC". A kept name is not trimmed in the
    /// settings.
    /// </summary>
    internal static bool NormalizeDisplayName(RemoteLinkSettings s)
    {
        string name = (s.ComputerName ?? "").Trim();
        // A name equal to this machine's own hostname is treated as nothing set. A custom name passes through.
        if (name.Length > 0 && !string.Equals(name, System.Environment.MachineName, StringComparison.OrdinalIgnoreCase))
            return false;
        s.ComputerName = FunName.NewSafe();
        return true;
    }

    public RemoteLinkSettingsStore(string? path = null) =>
        _path = path ?? Path.Combine(DesktopPaths.DataDir, "remote-link.json");

    public string FilePath => _path;

    public RemoteLinkSettings Load()
    {
        try
        {
            if (File.Exists(_path))
            {
                // A file holding JSON null yields defaults instead of a null result.
                RemoteLinkSettings s = JsonSerializer.Deserialize<RemoteLinkSettings>(File.ReadAllText(_path)) ?? new();
                // A replaced name is written back so the stored file and the running app agree.
                if (NormalizeDisplayName(s))
                    Save(s);
                return s;
            }
        }
        catch (Exception ex)
        {
            DesktopLog.Default.Warn("remote-link", "settings unreadable, using defaults: " + ex.Message);
            // The flag is set only when the file could not be set aside. Then Save below does
            // nothing and the unreadable file is kept as is.
            _saveBlocked = !StoreFile.SetAside(_path, ex);
        }
        // Reached when the file is missing or unreadable. The environment override applies only to
        // these fresh settings and never to an existing file.
        RemoteLinkSettings fresh = new();
        // Optional override of the default relay from the environment.
        string? env = Environment.GetEnvironmentVariable("YS_REMOTE_LINK_RELAY");
        if (!string.IsNullOrWhiteSpace(env))
            fresh.RelayUrl = env.Trim();
        NormalizeDisplayName(fresh);
        Save(fresh);
        return fresh;
    }

    public void Save(RemoteLinkSettings s)
    {
        if (_saveBlocked)
            return;
        // Write failures are logged, not thrown, so Load does not fail because of Save.
        try { StoreFile.WriteAtomic(_path, JsonSerializer.Serialize(s, Json)); }
        catch (Exception ex) { DesktopLog.Default.Warn("remote-link", "settings not saved: " + ex.Message); }
    }
}
