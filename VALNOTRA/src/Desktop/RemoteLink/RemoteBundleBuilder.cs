using System.IO;
using System.Linq;
using System.Threading.Tasks;
using VALNOTRA.Desktop.Diagnostics.Bundle;

namespace VALNOTRA.Desktop.RemoteLink;

/// <summary>
/// Produces the bundle exactly as the local Save bundle… button would, from the caller's
/// environment.
///
/// <para>Going through the local builder keeps the reviewed privacy path in the one place it
/// lived, rather than in a second builder that would drift from it.</para>
/// </summary>
public static class RemoteBundleBuilder
{
    /// <summary>
    /// Builds the bundle through the same <see cref="DiagnosticsBundleBuilder"/> the local flow
    /// uses, into a file under <paramref name="tempDir"/> that is read back and deleted before
    /// this returns.
    /// </summary>
    public static (byte[] Bytes, string Summary) Build(BundleEnvironment env, int minutes,
        bool includeCharacterNames, string tempDir)
    {
        // Minutes below 1 become 1. The cap is 7 * 1024 * 1024 = 7,340,032 bytes.
        var options = new BundleOptions
        {
            LastMinutes = System.Math.Max(1, minutes),
            IncludeCharacterNames = includeCharacterNames,
            SizeCapBytes = 7L * 1024 * 1024,
        };
        var model = new DiagnosticsBundleBuilder(env).Prepare(options);
        Directory.CreateDirectory(tempDir);
        // A fresh GUID in "N" form (32 hex digits) keeps concurrent builds from sharing a file.
        var path = Path.Combine(tempDir, System.Guid.NewGuid().ToString("N") + ".zip");
        try
        {
            model.SaveTo(path);
            // The bytes are read into memory before the finally block deletes the file.
            return (File.ReadAllBytes(path), Summary(model));
        }
        finally
        {
            // If the delete fails, the temp file stays behind but the bytes are still returned.
            try { File.Delete(path); } catch { /* a locked temp file is not worth failing the send over */ }
        }
    }

    /// <summary>One line per included entry, with its size.</summary>
    public static string Summary(BundleReviewModel model) =>
        string.Join(System.Environment.NewLine,
            model.Items.Where(i => i.Included).Select(i => i.EntryName + "  " + ReportProblemViewModel.FormatSize(i.Size)));
}
