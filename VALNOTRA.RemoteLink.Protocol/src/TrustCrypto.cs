using System.Security.Cryptography;

namespace VALNOTRA.RemoteLink.Protocol;

/// <summary>
/// Key and proof shapes (ECDSA P-256): a public key is base64 of its SubjectPublicKeyInfo (91
/// bytes), a nonce is base64 of 32 random bytes, a signature is base64 of the 64-byte r||s
/// (IEEE P1363) form, and a fingerprint is the lowercase hex SHA-256 of the key bytes.
/// </summary>
public static class TrustCrypto
{
    public const int PublicKeyBytes = 91;
    public const int NonceBytes = 32;
    public const int SignatureBytes = 64;

    /// <summary>The key's fingerprint, or null when it is not a P-256 public key.</summary>
    public static string? Fingerprint(string? publicKey)
    {
        var der = Decode(publicKey, PublicKeyBytes);
        if (der is null) return null;
        try
        {
            using var ec = ECDsa.Create();
            ec.ImportSubjectPublicKeyInfo(der, out _);
            if (ec.KeySize != 256) return null;
        }
        catch (CryptographicException)
        {
            return null;
        }
        return Convert.ToHexStringLower(SHA256.HashData(der));
    }

    public static bool IsFingerprint(string? s) =>
        s is { Length: 64 } && s.All(ch => char.IsAsciiDigit(ch) || ch is >= 'a' and <= 'f');

    public static bool IsNonce(string? s) => Decode(s, NonceBytes) is not null;

    public static bool IsPublicKeyShape(string? s) => Decode(s, PublicKeyBytes) is not null;

    public static bool IsSignatureShape(string? s) => Decode(s, SignatureBytes) is not null;

    private static byte[]? Decode(string? s, int bytes)
    {
        if (s is null || s.Length != (bytes + 2) / 3 * 4) return null;
        var buf = new byte[bytes + 3];
        return Convert.TryFromBase64String(s, buf, out var n) && n == bytes ? buf[..n] : null;
    }
}
