using System.Security.Cryptography;

namespace VALNOTRA.Desktop.Models;

/// <summary>
/// SHA-256 of a PE image without its signature: the file hashed as Authenticode does, leaving
/// out the header checksum, the certificate-table entry and the certificate data, so a signed
/// copy hashes the same as the unsigned build.
/// </summary>
public static class PeImageHash
{
    /// <summary>Uppercase hex; null when the file is not a PE image.</summary>
    public static string? Sha256File(string path)
    {
        var bytes = File.ReadAllBytes(path);
        if (bytes.Length < 0x40 || bytes[0] != 'M' || bytes[1] != 'Z') return null;
        int pe = BitConverter.ToInt32(bytes, 0x3C);
        if (pe < 0 || pe + 24 > bytes.Length || BitConverter.ToUInt32(bytes, pe) != 0x00004550) return null;
        int optional = pe + 24;
        ushort magic = BitConverter.ToUInt16(bytes, optional);
        int dirs = magic switch { 0x10B => optional + 96, 0x20B => optional + 112, _ => -1 };
        if (dirs < 0) return null;
        int checksum = optional + 64;
        int certEntry = dirs + 4 * 8; // data directory 4 = certificate table
        if (certEntry + 8 > bytes.Length) return null;
        int certOffset = BitConverter.ToInt32(bytes, certEntry);
        int certSize = BitConverter.ToInt32(bytes, certEntry + 4);
        int end = certSize > 0 && certOffset > 0 && certOffset <= bytes.Length ? certOffset : bytes.Length;
        if (end < certEntry + 8) return null;

        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        sha.AppendData(bytes, 0, checksum);
        sha.AppendData(bytes, checksum + 4, certEntry - checksum - 4);
        sha.AppendData(bytes, certEntry + 8, end - certEntry - 8);
        return Convert.ToHexString(sha.GetHashAndReset());
    }
}
