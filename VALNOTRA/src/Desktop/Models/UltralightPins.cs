using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace VALNOTRA.Desktop.Models;

/// <summary>
/// Ultralight pins: the manifest of the Ultralight HTML/CSS asset layer used by the
/// client overlay screens, managed separately from the .NET payload.
///
/// Reads <c>version</c> / <c>platform</c> / <c>edition</c> plus the <c>files</c> map of
/// RELATIVE path to SHA-256. Pure and OS-free apart from the file reads the hash
/// verification needs.
/// </summary>
public sealed record UltralightPins(string Version, string Platform, string Edition,
    IReadOnlyDictionary<string, string> Files)
{
    /// <summary>The subdirectory that holds the asset files.</summary>
    public const string Subdirectory = "Ultralight";

    /// <summary>The manifest file name.</summary>
    public const string FileName = "ultralight-pins.json";

    /// <summary>File name of the engine dll.</summary>
    public const string MarkerDll = "Ultralight.dll";

    /// <summary>
    /// Parses the manifest. Null when the text is not a JSON object, the version or the
    /// file map is absent, or no usable (non-empty) file map entry exists.
    /// </summary>
    public static UltralightPins? Parse(string? json)
    {
        // Null, empty or whitespace text returns null without reaching the JSON parser.
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
            var root = doc.RootElement;
            string version = Str(root, "version");
            // Only version and files are required; platform and edition fall back to "".
            if (string.IsNullOrEmpty(version) || !root.TryGetProperty("files", out var fmap)
                || fmap.ValueKind != JsonValueKind.Object) return null;

            // Case-insensitive keys so a writer's "Ultralight.dll" still resolves the
            // marker lookup.
            var files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Non-string or empty hash values are dropped. Keys that differ only in case collapse,
            // and the last one wins.
            foreach (var p in fmap.EnumerateObject())
                if (p.Value.ValueKind == JsonValueKind.String && p.Value.GetString() is { Length: > 0 } sha)
                    files[p.Name] = sha.ToUpperInvariant(); // hashes compared case-insensitively
            return files.Count == 0 ? null : new UltralightPins(version, Str(root, "platform"),
                Str(root, "edition"), files);
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Relative names whose file under <paramref name="ultralightDir"/> is missing or whose SHA-256
    /// differs from the manifest. The hash compare is case-insensitive. Path separators normalize
    /// to the host's.
    /// </summary>
    public IReadOnlyList<string> Verify(string ultralightDir, Func<string, bool> fileExists,
        Func<string, string> sha256, Func<string, string?>? imageHash = null)
    {
        var mismatched = new List<string>();
        foreach (var (name, expected) in Files)
        {
            // Manifest names use '/' and are converted to the host separator before joining.
            string path = Path.Combine(ultralightDir, name.Replace('/', Path.DirectorySeparatorChar));
            if (!fileExists(path)) { mismatched.Add(name); continue; }
            string actual;
            // A throwing or null hash counts as a mismatch; .dll files still get the image-hash
            // check below.
            try { actual = sha256(path) ?? ""; } catch (Exception) { actual = ""; }
            if (string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase)) continue;
            // A .dll whose whole-file hash differs still passes when its PE-image hash
            // matches the pinned digest; anything else, and any image-hash read fault,
            // stays MISSING (fail closed).
            if (name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)
                && StrippedHash(path, imageHash) is { } image
                && string.Equals(image, expected, StringComparison.OrdinalIgnoreCase))
                continue;
            // The manifest name is reported, not the host path.
            mismatched.Add(name);
        }
        return mismatched;
    }

    static string? StrippedHash(string path, Func<string, string?>? imageHash)
    {
        try { return (imageHash ?? PeImageHash.Sha256File)(path); }
        catch (Exception) { return null; } // unreadable / not a PE -> MISSING, fail closed
    }

    /// <summary>
    /// SHA-256 of one file, uppercase hex.
    /// </summary>
    public static string Sha256File(string path)
    {
        using var s = File.OpenRead(path);
        // Convert.ToHexString yields uppercase hex, the same form Parse stores.
        return Convert.ToHexString(SHA256.HashData(s));
    }

    static string Str(JsonElement o, string name) =>
        o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
}
