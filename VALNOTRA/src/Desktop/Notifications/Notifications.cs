using System.Text;
using System.Text.Json;

namespace VALNOTRA.Desktop.Notifications;

public sealed record EffectiveAlert(AlertDefinition Definition, bool On, AlertPriority Priority,
    IReadOnlySet<NotifyService> Services);

/// <summary>Desktop-owned notification configuration. Persisted by `NotificationSettingsStore`; secrets are protected at
/// rest there. `Pushover` defaults from the `pushover_*` keys in the game profile once; after that Desktop is authoritative.</summary>
public sealed class NotificationSettings
{
    public bool PushoverMigrated { get; set; }
    public PushoverConfig Pushover { get; set; } = new();
    public NtfyConfig Ntfy { get; set; } = new();
    public DiscordConfig Discord { get; set; } = new();

    /// <summary>Per-alert preferences keyed by `AlertDefinition.Id`.</summary>
    public Dictionary<string, AlertPreference> Alerts { get; set; } = new(StringComparer.Ordinal);

    /// <summary>
    /// Any service other than Pushover and Ntfy maps to Discord.
    /// </summary>
    public bool IsEnabled(NotifyService s) => s switch
    {
        NotifyService.Pushover => Pushover.Enabled,
        NotifyService.Ntfy => Ntfy.Enabled,
        _ => Discord.Enabled,
    };

    /// <summary>Whether the service has the credentials it needs to send at all.</summary>
    public bool IsConfigured(NotifyService s) => s switch
    {
        NotifyService.Pushover => Pushover.IsConfigured,
        NotifyService.Ntfy => Ntfy.IsConfigured,
        _ => Discord.IsConfigured,
    };

    public EffectiveAlert Effective(AlertDefinition d)
    {
        // With no stored preference p stays null, and the definition's defaults apply.
        Alerts.TryGetValue(d.Id, out var p);
        // A fresh set is built, so editing the result never changes the stored preference.
        return new EffectiveAlert(
            d,
            p?.On ?? d.DefaultOn,
            p?.Priority ?? d.DefaultPriority,
            p?.Services is null ? null : new HashSet<NotifyService>(p.Services));
    }

    /// <summary>Secret strings for the log redaction filter.</summary>
    public IReadOnlyList<string> Secrets()
    {
        var o = new List<string>();
        // Values shorter than four characters after trimming are skipped so that tiny strings are
        // not redacted throughout the log. Values are stored trimmed.
        void Add(string? v) { if (!string.IsNullOrWhiteSpace(v) && v.Trim().Length >= 4) o.Add(v.Trim()); }
        Add(Pushover.UserKey);          Add(Pushover.AppToken);
        Add(Ntfy.Topic);                Add(Ntfy.AccessToken);
        Add(Discord.WebhookUrl);
        // The token is also listed on its own, so it is redacted where it appears without the full
        // URL.
        if (DiscordSender.TryWebhookToken(Discord.WebhookUrl, out var t)) Add(t);
        return o;
    }
}

/// <summary>Creates <c>notification-settings.json</c> and protects the secret values with the same DPAPI scheme as account
/// passwords. If the file exists but cannot be read, it is preserved beside itself and new settings are not saved over it.</summary>
public sealed class NotificationSettingsStore
{
    private readonly object _gate = new();
    private readonly string _path;
    private bool _saveBlocked;

    public static string DefaultPath => VALNOTRA.Desktop.Services.DesktopPaths.DataFile("notification-settings.json");

    /// <summary>
    /// A null, empty or whitespace path falls back to DefaultPath.
    /// </summary>
    public NotificationSettingsStore(string? path = null) => _path = string.IsNullOrWhiteSpace(path) ? DefaultPath : path;

    public string Path => _path;
    public bool DecryptFailed { get; private set; }

    public NotificationSettings Load()
    {
        lock (_gate)
        {
            try
            {
                // A missing file is a first run: defaults are returned, nothing is set aside, and
                // saving stays allowed.
                if (!File.Exists(_path)) return new NotificationSettings();
                var d = JsonSerializer.Deserialize<Dto>(File.ReadAllText(_path), Json) ?? new Dto();
                return new NotificationSettings
                {
                    PushoverMigrated = d.PushoverMigrated,
                    Alerts = d.Alerts is null ? new(StringComparer.Ordinal) : new Dictionary<string, AlertPreference>(d.Alerts, StringComparer.Ordinal),
                    Pushover = { Enabled = d.PushoverEnabled, UserKey = Unprotect(d.PushoverUserKey), AppToken = Unprotect(d.PushoverAppToken) },
                    Ntfy = { Enabled = d.NtfyEnabled, Server = string.IsNullOrWhiteSpace(d.NtfyServer) ? "https://ntfy.sh" : d.NtfyServer, Topic = Unprotect(d.NtfyTopic), AccessToken = Unprotect(d.NtfyAccessToken) },
                    Discord = { Enabled = d.DiscordEnabled, WebhookUrl = Unprotect(d.DiscordWebhook) },
                };
            }
            catch (Exception ex)
            {
                // This covers parse and IO failures; decrypt failures never reach here. If the
                // file could not be set aside, later saves are skipped so it is not overwritten.
                _saveBlocked = !VALNOTRA.Desktop.Services.StoreFile.SetAside(_path, ex);
                return new NotificationSettings();
            }
        }
    }

    public void Save(NotificationSettings s)
    {
        lock (_gate)
        {
            // Null settings are ignored.
            if (_saveBlocked || s is null) return;
            try
            {
                var d = new Dto
                {
                    PushoverMigrated = s.PushoverMigrated,
                    Alerts = s.Alerts,
                    PushoverEnabled = s.Pushover.Enabled, PushoverUserKey = Protect(s.Pushover.UserKey), PushoverAppToken = Protect(s.Pushover.AppToken),
                    NtfyEnabled = s.Ntfy.Enabled, NtfyServer = s.Ntfy.Server, NtfyTopic = Protect(s.Ntfy.Topic), NtfyAccessToken = Protect(s.Ntfy.AccessToken),
                    DiscordEnabled = s.Discord.Enabled, DiscordWebhook = Protect(s.Discord.WebhookUrl),
                };
                VALNOTRA.Desktop.Services.StoreFile.WriteAtomic(_path, JsonSerializer.Serialize(d, Json));
            }
            catch { /* notification settings are user configuration - nothing shipped to replace it */ }
        }
    }

    // Protect/Unprotect intentionally match the account-store scheme byte for byte.
    internal static string Protect(string? plain)
    {
        // Empty input stores "", and Unprotect maps "" back to "", so an empty secret round-trips
        // without a blob.
        if (string.IsNullOrEmpty(plain)) return "";
        try { return VALNOTRA.Desktop.Services.AccountStore.DefaultProtector().Protect(plain); }
        catch { return ""; }
    }

    private string Unprotect(string? blob)
    {
        if (string.IsNullOrEmpty(blob)) return "";
        // Bad base64, or a blob from another user or machine, yields "" and sets DecryptFailed, so
        // a lost secret can be told apart from an unset one.
        try { return VALNOTRA.Desktop.Services.AccountStore.DefaultProtector().Unprotect(blob); }
        catch { DecryptFailed = true; return ""; }
    }

    /// <summary>
    /// Enums are written by name rather than by number.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() } };
    private sealed class Dto
    {
        public bool PushoverMigrated { get; set; }
        public bool PushoverEnabled { get; set; }
        /// <summary>
        /// The "Protected" JSON names mark fields that hold base64 DPAPI blobs or "", not
        /// plaintext.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("pushoverUserKeyProtected")] public string? PushoverUserKey { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("pushoverAppTokenProtected")] public string? PushoverAppToken { get; set; }
        public bool NtfyEnabled { get; set; }
        public string? NtfyServer { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("ntfyTopicProtected")] public string? NtfyTopic { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("ntfyAccessTokenProtected")] public string? NtfyAccessToken { get; set; }
        public bool DiscordEnabled { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("discordWebhookProtected")] public string? DiscordWebhook { get; set; }
        public Dictionary<string, AlertPreference>? Alerts { get; set; }
    }
}

/// <summary>
/// Moves the two Pushover credentials out of the game's profile files (<c>Profiles/&lt;name&gt;.json</c>) into
/// `NotificationSettings.Pushover`, once, and scrubs them out of the profiles.
/// </summary>
public static class PushoverMigration
{
    public const string AppTokenId = "pushover_app_token";
    public const string UserKeyId = "pushover_user_key";
    public const string EnabledId = "pushover_enabled";
    private const string DpapiPrefix = "dpapi:";

    /// <summary>The Profiles folder under this user's data dir.</summary>
    public static string DefaultProfilesDir()
        => Path.Combine(VALNOTRA.Desktop.Ic.IcDesktopPaths.UserDataDir(), VALNOTRA.API.Paths.BradetroFolders.UserConfigPath("Profiles"));

    /// <summary>Migrate, once. A no-op when already done. <paramref name="unprotect"/> decrypts <c>dpapi:</c> values; when null
    /// the real DPAPI one is used - the parameter exists so the tests can cover the decrypt outcomes without minting DPAPI blobs.
    /// Ordering: credentials first, the migrated flag last - the copy is conditioned on Pushover being unconfigured and the
    /// cleanup is idempotent, so a re-run is safe.</summary>
    public static Result Run(NotificationSettings settings, string profilesDir, Func<string, string?>? unprotect = null, Action<string>? log = null)
    {
        // Run changes settings only in memory. The caller has to save them for the migrated flag
        // to persist.
        if (settings.PushoverMigrated) return new Result(false, "", 0);
        unprotect ??= RealUnprotect;
        var imported = false; string fromFile = "";
        var cleaned = 0;
        try
        {
            // A missing profiles folder still ends with the settings marked migrated.
            if (Directory.Exists(profilesDir))
            foreach (var f in Directory.GetFiles(profilesDir, "*.json").OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
            {
                System.Text.Json.Nodes.JsonObject root;
                // Files that fail to parse or whose root isn't an object are skipped unchanged.
                try { if (System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(f)) is not System.Text.Json.Nodes.JsonObject o) continue; root = o; }
                catch { continue; /* unreadable profile: leave it alone */ }

                if (root["options"] is not System.Text.Json.Nodes.JsonObject options) continue;
                var appToken = Reveal(Str(options, AppTokenId), unprotect);
                var userKey = Reveal(Str(options, UserKeyId), unprotect);

                // Import the first fully-decryptable pair found. Profiles are visited in deterministic filename order,
                // and an already-configured Desktop config is never overwritten.
                if (!imported && !settings.Pushover.IsConfigured && appToken.Length > 0 && userKey.Length > 0)
                {
                    settings.Pushover.AppToken = appToken; settings.Pushover.UserKey = userKey;
                    // Only "true" in any case, or "1", enables it. Anything else, including a
                    // missing key, gives false.
                    settings.Pushover.Enabled = string.Equals(Str(options, EnabledId), "TRUE", StringComparison.OrdinalIgnoreCase)
                                              || string.Equals(Str(options, EnabledId), "1", StringComparison.Ordinal);
                    imported = true; fromFile = Path.GetFileName(f);
                }
                // Only scrub a profile whose pair decrypted and matches what was imported; anything else is left as
                // recovery data.
                if (imported && appToken.Length > 0 && userKey.Length > 0
                     && appToken == settings.Pushover.AppToken && userKey == settings.Pushover.UserKey)
                {
                    // The file is rewritten only when a key is present. A failed write is skipped
                    // and not counted.
                    if (options.ContainsKey(AppTokenId) || options.ContainsKey(UserKeyId))
                    { options.Remove(AppTokenId); options.Remove(UserKeyId); try { VALNOTRA.Desktop.Services.StoreFile.WriteAtomic(f, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true })); cleaned++; } catch { } }
                }
            }
        }
        catch { }

        // The flag is set even after an error partway through, so a failed pass is not retried.
        settings.PushoverMigrated = true;
        try { log?.Invoke(imported ? $"notifications: moved the Pushover keys from {fromFile} into the Desktop store; removed them from {cleaned} profile file(s)"
                                   : $"notifications: no in-game Pushover keys to move; removed stale keys from {cleaned} profile file(s)"); } catch { }
        return new Result(imported, fromFile, cleaned);
    }

    /// <summary>
    /// Missing or non-string values read as "", so a numeric entry counts as absent.
    /// </summary>
    private static string Str(System.Text.Json.Nodes.JsonObject o, string k) { try { return o[k]?.GetValue<string>() ?? ""; } catch { return ""; } }

    /// <summary>Values with the <c>dpapi:</c> prefix are base64 DPAPI ciphertext. Anything else is the old plaintext form
    /// and is used as is.</summary>
    private static string Reveal(string stored, Func<string, string?> unprotect)
    {
        if (string.IsNullOrWhiteSpace(stored)) return "";
        // Plain values are trimmed. A decrypt that fails or returns null gives "", which leaves
        // that profile untouched.
        if (!stored.StartsWith(DpapiPrefix, StringComparison.Ordinal)) return stored.Trim();
        try { return (unprotect(stored[DpapiPrefix.Length..]) ?? "").Trim(); } catch { return ""; }
    }

    private static string? RealUnprotect(string b64)
    {
        try { return Encoding.UTF8.GetString(System.Security.Cryptography.ProtectedData.Unprotect(Convert.FromBase64String(b64), null, System.Security.Cryptography.DataProtectionScope.CurrentUser)); }
        catch { return null; /* wrong install / another user: leave what is there */ }
    }

    public sealed record Result(bool Imported, string FromFile, int FilesCleaned);
}
