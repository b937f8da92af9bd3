using System.Threading.Tasks;

namespace VALNOTRA.Desktop.Services;

/// Seam over the update mechanism. <see cref="NetSparkleUpdateBackend"/> is the
/// production implementation; tests substitute a stub to drive the download/apply
/// state machine deterministically.
public interface IUpdateBackend
{
    /// True when the app can drive the update (it is installed). A portable build
    /// reports false; <see cref="UpdateMonitor"/> treats that as the disabled state.
    bool IsInstalled { get; }

    /// Check the feed. Never throws — a failure is returned as an Error offer with a
    /// diagnostic, so the caller renders a visible error instead of throwing.
    Task<UpdateOffer> CheckAsync();

    /// Download the payload for <paramref name="offer"/>. Returns once staged. Throws
    /// on a fetch/verify failure (the caller treats that as DownloadFailed).
    Task DownloadAsync(UpdateOffer offer);

    /// Launch the staged installer for <paramref name="offer"/>, then request process
    /// exit so the installer can replace a locked exe without racing this process.
    /// A portable build never calls this. A failure throws — the caller treats that
    /// as ApplyFailed with the message.
    void ApplyAndRestart(UpdateOffer offer);
}
