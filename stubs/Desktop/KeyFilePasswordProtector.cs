// Stand-in for Windows DPAPI (ProtectedData, current-user scope) off Windows: AES-GCM under a random
// key kept in a per-user file. A blob made under another key fails its tag check and is refused.
using System.Security.Cryptography;
using System.Text;

namespace VALNOTRA.Desktop.Services;

public sealed class KeyFilePasswordProtector : IPasswordProtector
{
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private readonly string _keyPath;

    public KeyFilePasswordProtector(string keyPath) => _keyPath = keyPath;

    /// <summary>The user's own config folder, outside the app's data folder (which exports copy).</summary>
    public static string DefaultKeyPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "GarteTro", "password.key");

    public string Protect(string plain)
    {
        var data = Encoding.UTF8.GetBytes(plain);
        var blob = new byte[NonceSize + TagSize + data.Length];
        var nonce = blob.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(Key(), TagSize);
        aes.Encrypt(nonce, data, blob.AsSpan(NonceSize + TagSize), blob.AsSpan(NonceSize, TagSize));
        return Convert.ToBase64String(blob);
    }

    public string Unprotect(string blob)
    {
        var bytes = Convert.FromBase64String(blob);
        if (bytes.Length < NonceSize + TagSize) throw new CryptographicException("password blob too short");
        var plain = new byte[bytes.Length - NonceSize - TagSize];
        using var aes = new AesGcm(Key(), TagSize);
        aes.Decrypt(bytes.AsSpan(0, NonceSize), bytes.AsSpan(NonceSize + TagSize), bytes.AsSpan(NonceSize, TagSize), plain);
        return Encoding.UTF8.GetString(plain);
    }

    private byte[] Key()
    {
        if (File.Exists(_keyPath)) return File.ReadAllBytes(_keyPath);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_keyPath))!);
        var key = RandomNumberGenerator.GetBytes(32);
        var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
        if (!OperatingSystem.IsWindows()) options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        using (var fs = new FileStream(_keyPath, options)) fs.Write(key);
        return key;
    }
}
