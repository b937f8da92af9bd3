using System.Collections.ObjectModel;

namespace VALNOTRA.Desktop.Models;

public sealed class Character : ObservableModel
{
    private string _name = ""; private string _server = "";
    // Nullable so computed values can be honestly absent without a magic number.
    private string? _class; private int? _level; private string? _notes; private DateTime? _lastLaunchedUtc;

    /// <summary>
    /// Null is stored as "".
    /// </summary>
    public string Name { get => _name; set => SetProperty(ref _name, value ?? ""); }
    public string Server { get => _server; set => SetProperty(ref _server, value ?? ""); }
    public string? Class { get => _class; set => SetProperty(ref _class, value); }
    public int? Level { get => _level; set => SetProperty(ref _level, value); }
    public DateTime? LastLaunchedUtc { get => _lastLaunchedUtc; set => SetProperty(ref _lastLaunchedUtc, value); }
    public string? Notes { get => _notes; set => SetProperty(ref _notes, value); }

    /// <summary>
    /// Gives, for example, "Ayla (Warden 50)", or "Ayla (Warden)" when there is no level. Without a
    /// class only the name is shown.
    /// </summary>
    public override string ToString() => string.IsNullOrEmpty(Class) ? Name : $"{Name} ({Class}{(Level.HasValue ? " " + Level : "")})";
}

public sealed class Account : ObservableModel
{
    private string _name = ""; private string _accountName = ""; private string _password = "";
    private string _passwordBlob = "";

    public string Name { get => _name; set => SetProperty(ref _name, value ?? ""); }
    public string AccountName { get => _accountName; set => SetProperty(ref _accountName, value ?? ""); }
    public string Password
    {
        get => _password;
        // The blob is cleared only when the password actually changes. Assigning the same value
        // keeps it.
        set { if (SetProperty(ref _password, value ?? "")) _passwordBlob = ""; }
    }

    /// <summary>
    /// The at-rest form. The store decrypts at load and encrypts at save, so nothing above the store ever
    /// holds or writes this - `Password` is the live secret. Editing `Password` clears the blob.
    /// </summary>
    public string PasswordBlob { get => _passwordBlob; set => _passwordBlob = value ?? ""; }

    /// <summary>
    /// True when this account HAD a protected password it could not decrypt - wrong machine or OS user, for instance. The
    /// flag exists so the DECRYPTED-EMPTY result is visible rather than being indistinguishable from an
    /// account that never had one.
    /// </summary>
    public bool PasswordDecryptFailed { get; set; }

    public ObservableCollection<Character> Characters { get; } = new();

    /// <summary>
    /// The password is masked so the secret never appears through ToString.
    /// </summary>
    public override string ToString() => $"Account(Name={Name}, AccountName={AccountName}, Password=***, Characters={Characters.Count})";
}
