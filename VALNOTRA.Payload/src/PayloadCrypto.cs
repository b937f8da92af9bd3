namespace VALNOTRA.Payload.Secure;

/// <summary>
/// Seam for the payload's decryption of encrypted assembly packs and .enc config files. The
/// cipher is not part of this build, so every call refuses: plain packs and files still load.
/// </summary>
internal static class PayloadCrypto
{
    internal static byte[] Decrypt(byte[] data) =>
        throw new NotSupportedException("encrypted content is refused: this build has no decryptor");
}
