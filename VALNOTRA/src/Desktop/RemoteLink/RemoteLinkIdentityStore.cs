using System.Security.Cryptography;
using System.Text;
using VALNOTRA.Desktop.Services;
using VALNOTRA.RemoteLink.Protocol;

namespace VALNOTRA.Desktop.RemoteLink;

// This computer's remote-link identity, bound to this Windows account (DPAPI CurrentUser).
public sealed class RemoteLinkIdentityStore
{
    // Fixed app constant.
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("ys-remote-link-identity-v1");
    private readonly string _path;
    private LinkIdentity? _identity;
    private readonly object _gate = new();

    public RemoteLinkIdentityStore(string? path = null)
        => _path = path ?? Path.Combine(DesktopPaths.DataDir, "remote-link-identity.bin");

    public string FilePath => _path;

    public LinkIdentity Get()
    {
        lock (_gate)
        {
            // The identity is cached once loaded or made. Under the lock, concurrent first calls
            // create at most one.
            if (_identity != null) return _identity;
            // An unreadable file is set aside and a new identity made.
            bool cantSave = false;
            try
            {
                if (File.Exists(_path))
                {
                    byte[] sealedBytes = File.ReadAllBytes(_path);
                    // The data only unprotects under the same Windows account and the same Entropy
                    // bytes. Changing Entropy makes every stored identity fail here, so a new
                    // identity replaces it.
                    byte[] raw = Unseal(sealedBytes);
                    // The raw key is wiped whether or not parsing throws. A throw falls to the
                    // catch below.
                    try { return _identity = LinkIdentity.FromPrivateKey(raw); }
                    finally { CryptographicOperations.ZeroMemory(raw); }
                }
            }
            catch (Exception ex)
            {
                DesktopLog.Default.Warn("remote-link", "identity unreadable, creating a new one: " + ex.GetType().Name);
                cantSave = !StoreFile.SetAside(_path, ex);
            }
            LinkIdentity fresh = LinkIdentity.Create();
            byte[] pk = fresh.ExportPrivateKey();
            try
            {
                // When set-aside failed, the old file is left alone and the new identity lives
                // only in memory.
                if (!cantSave)
                    StoreFile.WriteAtomic(_path, Seal(pk));
            }
            catch (Exception ex)
            {
                // Still in memory this session; it will be recreated next run.
                DesktopLog.Default.Warn("remote-link", "identity not saved: " + ex.GetType().Name);
            }
            finally { CryptographicOperations.ZeroMemory(pk); }
            // The identity is cached even when it was not saved, so this session keeps one
            // identity.
            return _identity = fresh;
        }
    }

    // DPAPI on Windows; elsewhere the per-user key-file stand-in (stubs/Desktop) seals the key.
    private static byte[] Seal(byte[] raw) => OperatingSystem.IsWindows()
        ? ProtectedData.Protect(raw, Entropy, DataProtectionScope.CurrentUser)
        : Encoding.ASCII.GetBytes(KeyFile.Protect(Convert.ToBase64String(raw)));

    private static byte[] Unseal(byte[] sealedBytes) => OperatingSystem.IsWindows()
        ? ProtectedData.Unprotect(sealedBytes, Entropy, DataProtectionScope.CurrentUser)
        : Convert.FromBase64String(KeyFile.Unprotect(Encoding.ASCII.GetString(sealedBytes)));

    private static readonly KeyFilePasswordProtector KeyFile = new(KeyFilePasswordProtector.DefaultKeyPath);
}

// Every remembered computer of this app, both directions, from one list in the settings file.
public sealed class RemoteTrustStore
{
    private readonly object _gate = new();
    private readonly RemoteLinkSettings _settings;
    private readonly Action<RemoteLinkSettings>? _save;
    private readonly Func<DateTime> _now;

    public RemoteTrustStore(RemoteLinkSettings settings, Action<RemoteLinkSettings>? save = null, Func<DateTime>? utcNow = null)
    {
        _settings = settings;
        _save = save;
        _now = utcNow ?? (() => DateTime.UtcNow);
        // A key that does not match its own fingerprint proves the record is damaged, so it is dropped here.
        lock (_gate)
            _settings.Trusted.RemoveAll(t =>
            {
                string? fp = TrustCrypto.Fingerprint(t.PublicKey);
                return fp == null || fp != t.Fingerprint;
            });
    }

    // Fires after the list changes.
    public event Action? Changed;
    // Fires with the fingerprints of every computer that was actually forgotten (one for Remove,
    // possibly several for ForgetAll).
    public event Action<IReadOnlyCollection<string>>? Removed;

    public IReadOnlyList<TrustedComputer> List()
    {
        lock (_gate)
            return _settings.Trusted.Select(Clone).ToList();
    }

    // True when at least one computer that controls this PC is remembered.
    public bool HasControllers
    {
        get
        {
            lock (_gate)
                return _settings.Trusted.Any(t => t.Direction == TrustedComputer.ControlledBy);
        }
    }

    // The public key of a remembered computer that controls this PC with this fingerprint, or null.
    public string? ControllerKeyFor(string fingerprint)
    {
        lock (_gate)
            return _settings.Trusted.FirstOrDefault(t =>
                t.Direction == TrustedComputer.ControlledBy && t.Fingerprint == fingerprint)?.PublicKey;
    }

    public TrustedComputer? Find(string fingerprint, string direction)
    {
        lock (_gate)
        {
            TrustedComputer? t = _settings.Trusted.FirstOrDefault(x => x.Fingerprint == fingerprint && x.Direction == direction);
            return t == null ? null : Clone(t);
        }
    }

    // Adds or refreshes a remembered computer. Returns the fingerprint on success, null on bad input.
    public string? Upsert(string name, string publicKey, string direction)
    {
        string? fp = TrustCrypto.Fingerprint(publicKey);
        if (fp == null || !TextRules.IsName(name) || (direction != TrustedComputer.Controls && direction != TrustedComputer.ControlledBy))
            return null;
        lock (_gate)
        {
            DateTime now = _now();
            // Records are keyed by fingerprint and direction, so one computer can have two
            // records, one per direction.
            TrustedComputer? existing = _settings.Trusted.FirstOrDefault(x => x.Fingerprint == fp && x.Direction == direction);
            if (existing == null)
                _settings.Trusted.Add(existing = new TrustedComputer { Fingerprint = fp, PublicKey = publicKey, Direction = direction, FirstConnectedUtc = now });
            existing.Name = name;
            existing.LastConnectedUtc = now;
            _save?.Invoke(_settings);
        }
        // Events fire after the lock is released, so handlers run without holding _gate.
        Changed?.Invoke();
        return fp;
    }

    // Records that fingerprint connected again under a direction.
    public void Touch(string fingerprint, string direction, string? name = null)
    {
        lock (_gate)
        {
            TrustedComputer? t = _settings.Trusted.FirstOrDefault(x => x.Fingerprint == fingerprint && x.Direction == direction);
            if (t == null) return;
            t.LastConnectedUtc = _now();
            // An invalid name is ignored, but the time is still updated.
            if (name != null && TextRules.IsName(name)) t.Name = name;
            _save?.Invoke(_settings);
        }
        Changed?.Invoke();
    }

    public bool Remove(string fingerprint, string direction)
    {
        int n;
        lock (_gate)
        {
            n = _settings.Trusted.RemoveAll(x => x.Fingerprint == fingerprint && x.Direction == direction);
            // The file is written only when something was removed.
            if (n > 0) _save?.Invoke(_settings);
        }
        if (n == 0) return false;
        Removed?.Invoke(new[] { fingerprint });
        Changed?.Invoke();
        return true;
    }

    // Forgets every remembered computer. Every forgotten fingerprint is reported through Removed before Changed.
    public void ForgetAll()
    {
        string[] forgotten;
        lock (_gate)
        {
            // Distinct reports a computer trusted in both directions once.
            forgotten = _settings.Trusted.Select(t => t.Fingerprint).Distinct().ToArray();
            _settings.Trusted.Clear();
            // The file is saved and Changed fires even when the list was already empty. Removed
            // fires only when something was forgotten.
            _save?.Invoke(_settings);
        }
        if (forgotten.Length > 0) Removed?.Invoke(forgotten);
        Changed?.Invoke();
    }

    private static TrustedComputer Clone(TrustedComputer t) => new()
    {
        Name = t.Name, Direction = t.Direction, PublicKey = t.PublicKey, Fingerprint = t.Fingerprint,
        FirstConnectedUtc = t.FirstConnectedUtc, LastConnectedUtc = t.LastConnectedUtc,
    };
}
