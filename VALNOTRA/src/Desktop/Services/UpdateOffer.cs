namespace VALNOTRA.Desktop.Services;

/// <summary>
/// A newer release on offer: its display version and an opaque handle the downloader uses.
/// </summary>
public sealed record UpdateOffer(string Version, object? Handle = null);
