using System.Security.Cryptography;

namespace VALNOTRA.RemoteLink.Protocol;

/// <summary>A bundle travels as a BundleResult header (size, chunk count, hash), then its chunks.</summary>
public static class BundleTransfer
{
    public static int ChunkCount(int size) => (size + Limits.BundleChunkBytes - 1) / Limits.BundleChunkBytes;

    public static string Hash(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));

    public static IEnumerable<BundleChunk> Split(int id, byte[] bytes)
    {
        for (int i = 0; i < ChunkCount(bytes.Length); i++)
        {
            int off = i * Limits.BundleChunkBytes;
            yield return new BundleChunk { Id = id, Index = i, Data = bytes[off..Math.Min(bytes.Length, off + Limits.BundleChunkBytes)] };
        }
    }

    /// <summary>An Allowed header must describe a bundle of 1 byte to 8 MiB exactly; other states carry no data.</summary>
    public static ValidationResult ValidateResult(BundleResult r)
    {
        if (r.Id < 0 || !Enum.IsDefined(r.State)) return ValidationResult.Fail("bundle");
        if (r.State != BundleState.Allowed) return ValidationResult.Valid;
        if (r.Size < 1 || r.Size > Limits.MaxBundleBytes || r.Chunks != ChunkCount(r.Size)
            || !TrustCrypto.IsFingerprint(r.Sha256))
            return ValidationResult.Fail("bundle header");
        return ValidationResult.Valid;
    }
}

/// <summary>Collects the chunks an Allowed header announced and checks the whole against its hash.</summary>
public sealed class BundleAssembler
{
    private readonly BundleResult _head;
    private readonly byte[]?[] _parts;
    private int _received;

    public BundleAssembler(BundleResult head)
    {
        _head = head;
        _parts = new byte[]?[Math.Max(0, head.Chunks)];
    }

    public bool AllReceived => _parts.Length > 0 && _received == _parts.Length;

    /// <summary>Null when taken, else why the chunk is refused.</summary>
    public string? Add(BundleChunk c)
    {
        if (c.Id != _head.Id) return "wrong id";
        if (c.Index < 0 || c.Index >= _parts.Length) return "index out of range";
        if (_parts[c.Index] is not null) return "duplicate part";
        int expected = c.Index < _parts.Length - 1
            ? Limits.BundleChunkBytes
            : _head.Size - (_parts.Length - 1) * Limits.BundleChunkBytes;
        if (c.Data is null || c.Data.Length != expected) return "part size";
        _parts[c.Index] = c.Data;
        _received++;
        return null;
    }

    /// <summary>The bundle, or null with the reason it is withheld.</summary>
    public byte[]? Complete(out string withheld)
    {
        withheld = "";
        if (!AllReceived)
        {
            withheld = "parts missing";
            return null;
        }
        var bytes = _parts.SelectMany(p => p!).ToArray();
        if (bytes.Length != _head.Size || BundleTransfer.Hash(bytes) != _head.Sha256)
        {
            withheld = "hash mismatch";
            return null;
        }
        return bytes;
    }
}
