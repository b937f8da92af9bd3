using System.Security.Cryptography;
using System.Text;
using VALNOTRA.RemoteLink.Protocol;

namespace VALNOTRA.Desktop.RemoteLink;

/// <summary>
/// This computer's long-term remote-link key (ECDSA P-256, the shapes of <see cref="TrustCrypto"/>).
/// A proof signs "purpose:nonce", so a proof made for one step (presence, host, remote) cannot be
/// replayed as another.
/// </summary>
public sealed class LinkIdentity
{
    private readonly ECDsa _key;

    private LinkIdentity(ECDsa key)
    {
        _key = key;
        PublicKey = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
        Fingerprint = TrustCrypto.Fingerprint(PublicKey)!;
    }

    /// <summary>Base64 SubjectPublicKeyInfo.</summary>
    public string PublicKey { get; }
    public string Fingerprint { get; }

    public static LinkIdentity Create() => new(ECDsa.Create(ECCurve.NamedCurves.nistP256));

    /// <summary>From PKCS#8 bytes as <see cref="ExportPrivateKey"/> writes them; throws on anything but a P-256 key.</summary>
    public static LinkIdentity FromPrivateKey(byte[] pkcs8)
    {
        var key = ECDsa.Create();
        key.ImportPkcs8PrivateKey(pkcs8, out _);
        if (key.KeySize != 256) throw new CryptographicException("not a P-256 key");
        return new(key);
    }

    public byte[] ExportPrivateKey() => _key.ExportPkcs8PrivateKey();

    /// <summary>Base64 of the 64-byte r||s signature.</summary>
    public string Sign(string purpose, string nonce) =>
        Convert.ToBase64String(_key.SignData(Data(purpose, nonce), HashAlgorithmName.SHA256));

    public static bool Verify(string? publicKey, string purpose, string nonce, string? signature)
    {
        if (TrustCrypto.Fingerprint(publicKey) is null || !TrustCrypto.IsSignatureShape(signature)) return false;
        using var key = ECDsa.Create();
        key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey!), out _);
        return key.VerifyData(Data(purpose, nonce), Convert.FromBase64String(signature!), HashAlgorithmName.SHA256);
    }

    public static string NewNonce() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(TrustCrypto.NonceBytes));

    private static byte[] Data(string purpose, string nonce) => Encoding.UTF8.GetBytes(purpose + ":" + nonce);
}
