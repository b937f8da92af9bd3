using System.Collections.ObjectModel;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using VALNOTRA.Desktop.Models;

namespace VALNOTRA.Desktop.Services;

/// <summary>Keeps a password at rest. <see cref="Unprotect"/> throws a
/// <see cref="CryptographicException"/> for a blob made under another user, machine or key.</summary>
public interface IPasswordProtector
{
    string Protect(string plain);
    string Unprotect(string blob);
}

/// <summary>Windows DPAPI, current-user scope.</summary>
[SupportedOSPlatform("windows")]
public sealed class DpapiPasswordProtector : IPasswordProtector
{
    public string Protect(string plain) =>
        Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), null, DataProtectionScope.CurrentUser));

    public string Unprotect(string blob) =>
        Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(blob), null, DataProtectionScope.CurrentUser));
}

/// <summary>
/// Accounts persisted to <c>accounts.json</c>. The password is decrypted at load and protected
/// at save; a blob that cannot be decrypted here is kept as is and flagged on the account.
/// Every mutating method saves right away.
/// </summary>
public sealed class AccountStore
{
    private readonly string _path;
    private readonly IPasswordProtector _protector;
    private readonly ObservableCollection<Account> _accounts = new();
    // Set when the file existed but could not be parsed and could not be set aside.
    private bool _saveBlocked;

    public static string DefaultPath { get; } = DesktopDataPaths.FromEnvironment().File("accounts.json");

    /// <summary>DPAPI on Windows; elsewhere the per-user key-file stand-in.</summary>
    public static IPasswordProtector DefaultProtector() =>
        OperatingSystem.IsWindows() ? new DpapiPasswordProtector() : new KeyFilePasswordProtector(KeyFilePasswordProtector.DefaultKeyPath);

    public AccountStore(string? path = null, bool autoLoad = true, IPasswordProtector? protector = null)
    {
        _path = string.IsNullOrWhiteSpace(path) ? DefaultPath : path;
        _protector = protector ?? DefaultProtector();
        if (autoLoad) Load();
    }

    public string Path => _path;

    public IReadOnlyList<Account> Accounts => _accounts;

    public bool LoadFailed { get; private set; }

    /// <summary>Find an account by its store key, ignoring case.</summary>
    public Account? FindAccount(string name) =>
        _accounts.FirstOrDefault(a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>Find an account by its sign-in name, ignoring case.</summary>
    public Account? FindByAccountName(string accountName) =>
        _accounts.FirstOrDefault(a => string.Equals(a.AccountName, accountName, StringComparison.OrdinalIgnoreCase));

    public bool AddAccount(Account account)
    {
        ArgumentNullException.ThrowIfNull(account);
        if (string.IsNullOrWhiteSpace(account.Name) || FindAccount(account.Name) is not null) return false;
        _accounts.Add(account);
        if (TrySave()) return true;
        _accounts.Remove(account);
        return false;
    }

    public bool AddCharacter(string accountName, Character character)
    {
        ArgumentNullException.ThrowIfNull(character);
        var account = FindAccount(accountName);
        if (account is null || string.IsNullOrWhiteSpace(character.Name)
            || account.Characters.Any(c => string.Equals(c.Name, character.Name, StringComparison.OrdinalIgnoreCase)))
            return false;
        account.Characters.Add(character);
        if (TrySave()) return true;
        account.Characters.Remove(character);
        return false;
    }

    public bool RemoveAccount(string name)
    {
        var account = FindAccount(name);
        if (account is null) return false;
        var index = _accounts.IndexOf(account);
        _accounts.RemoveAt(index);
        if (TrySave()) return true;
        _accounts.Insert(index, account);
        return false;
    }

    public bool RemoveCharacter(string accountName, string characterName)
    {
        var account = FindAccount(accountName);
        var character = account?.Characters.FirstOrDefault(c => string.Equals(c.Name, characterName, StringComparison.OrdinalIgnoreCase));
        if (account is null || character is null) return false;
        var index = account.Characters.IndexOf(character);
        account.Characters.RemoveAt(index);
        if (TrySave()) return true;
        account.Characters.Insert(index, character);
        return false;
    }

    /// <summary>Stamp a character's last launch; a failed save only loses the stamp on disk.</summary>
    public void MarkLaunched(string accountName, string characterName, DateTime utc)
    {
        var character = FindAccount(accountName)?.Characters
            .FirstOrDefault(c => string.Equals(c.Name, characterName, StringComparison.OrdinalIgnoreCase));
        if (character is null) return;
        character.LastLaunchedUtc = utc;
        TrySave();
    }

    public void Load()
    {
        _accounts.Clear();
        LoadFailed = false;
        _saveBlocked = false;
        try
        {
            if (!File.Exists(_path)) return;
            var dto = JsonSerializer.Deserialize<StoreDto>(File.ReadAllText(_path), JsonOpts);
            foreach (var a in dto?.Accounts ?? [])
            {
                var account = new Account { Name = a.Name ?? "", AccountName = a.AccountName ?? "" };
                var blob = a.PasswordBlob ?? "";
                if (blob.Length > 0)
                {
                    try { account.Password = _protector.Unprotect(blob); }
                    catch (Exception e) when (e is CryptographicException or FormatException)
                    {
                        account.PasswordDecryptFailed = true;
                    }
                    // Set after Password, whose setter clears the blob.
                    account.PasswordBlob = blob;
                }
                foreach (var c in a.Characters ?? [])
                    account.Characters.Add(new Character
                    {
                        Name = c.Name ?? "", Server = c.Server ?? "", Class = c.Class, Level = c.Level,
                        Notes = c.Notes, LastLaunchedUtc = c.LastLaunchedUtc,
                    });
                _accounts.Add(account);
            }
        }
        catch (Exception ex)
        {
            _accounts.Clear();
            LoadFailed = true;
            _saveBlocked = !StoreFile.SetAside(_path, ex);
        }
    }

    public void Save()
    {
        if (_saveBlocked) return;
        var dto = new StoreDto
        {
            Accounts = _accounts.Select(a => new AccountDto
            {
                Name = a.Name,
                AccountName = a.AccountName,
                PasswordBlob = BlobOf(a),
                Characters = a.Characters.Select(c => new CharacterDto
                {
                    Name = c.Name, Server = c.Server, Class = c.Class, Level = c.Level,
                    Notes = c.Notes, LastLaunchedUtc = c.LastLaunchedUtc,
                }).ToList(),
            }).ToList(),
        };
        StoreFile.WriteAtomic(_path, JsonSerializer.Serialize(dto, JsonOpts));
    }

    /// <summary>The at-rest form: the kept blob while the password is unchanged (or could not be
    /// decrypted here), a fresh one after an edit, empty for no password.</summary>
    private string BlobOf(Account a)
    {
        if (a.PasswordBlob.Length > 0) return a.PasswordBlob;
        if (a.Password.Length == 0) return "";
        a.PasswordBlob = _protector.Protect(a.Password);
        return a.PasswordBlob;
    }

    private bool TrySave()
    {
        try { Save(); return true; }
        catch (Exception ex)
        {
            DesktopLog.Default.Warn("accounts", "save failed: " + ex.Message);
            return false;
        }
    }

    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    private sealed class StoreDto
    {
        public List<AccountDto>? Accounts { get; set; }
    }

    private sealed class AccountDto
    {
        public string? Name { get; set; }
        public string? AccountName { get; set; }
        public string? PasswordBlob { get; set; }
        public List<CharacterDto>? Characters { get; set; }
    }

    private sealed class CharacterDto
    {
        public string? Name { get; set; }
        public string? Server { get; set; }
        public string? Class { get; set; }
        public int? Level { get; set; }
        public string? Notes { get; set; }
        public DateTime? LastLaunchedUtc { get; set; }
    }
}

/// <summary>One member of a team that uses an account.</summary>
public sealed record TeamAccountUsage(string TeamName, string CharacterName);

/// <summary>Which teams refer to an account, or to one of its characters.</summary>
public static class AccountUsage
{
    /// <summary>The member's account matches, ignoring case, and so does its character when one is given.</summary>
    public static bool Matches(TeamMember member, string accountName, string? characterName) =>
        string.Equals(member.AccountName, accountName, StringComparison.OrdinalIgnoreCase)
        && (characterName is null || string.Equals(member.CharacterName, characterName, StringComparison.OrdinalIgnoreCase));

    public static List<TeamAccountUsage> TeamsUsing(IEnumerable<Team> teams, string accountName, string? characterName) =>
        teams.SelectMany(t => t.Members.Where(m => Matches(m, accountName, characterName))
            .Select(m => new TeamAccountUsage(t.Name, m.CharacterName))).ToList();

    /// <summary>The team names, each once, in order.</summary>
    public static string Describe(IEnumerable<TeamAccountUsage> usages) =>
        string.Join(", ", usages.Select(u => u.TeamName).Distinct(StringComparer.OrdinalIgnoreCase));
}

/// <summary>An account as a label plus its character names, for lookups by character.</summary>
public sealed record DirectoryAccount(string Label, IReadOnlyList<string> Characters);

public static class AccountLabels
{
    /// <summary>The first account holding <paramref name="character"/> (ignoring case);
    /// <paramref name="ambiguous"/> says whether another account holds it too.</summary>
    public static DirectoryAccount? FindByCharacter(IReadOnlyList<DirectoryAccount> accounts, string character, out bool ambiguous)
    {
        var matches = accounts.Where(a => a.Characters.Any(c => string.Equals(c, character, StringComparison.OrdinalIgnoreCase))).Take(2).ToList();
        ambiguous = matches.Count > 1;
        return matches.FirstOrDefault();
    }
}
