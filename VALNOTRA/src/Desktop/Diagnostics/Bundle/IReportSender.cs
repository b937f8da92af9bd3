namespace VALNOTRA.Desktop.Diagnostics.Bundle;

/// <summary>Result of a one-click report send.</summary>
public sealed record ReportSendResult(bool Ok, string Message, string? ReportCode = null, string? ErrorKey = null);

/// <summary>One-click send boundary.</summary>
public interface IReportSender
{
    /// <summary>Whether auto-send is available.</summary>
    bool CanSend { get; }
    /// <summary>
    /// The one method implementers must provide; the consent-flag overload forwards here unless
    /// overridden.
    /// </summary>
    Task<ReportSendResult> SendAsync(string zipPath, string description, CancellationToken ct);

    /// <summary>
    /// Overload carrying the character-name consent flag. The default implementation ignores the flag and
    /// forwards to <see cref="SendAsync(string, string, CancellationToken)"/>.
    /// </summary>
    Task<ReportSendResult> SendAsync(string zipPath, string description, bool includeCharacterNames, CancellationToken ct) => SendAsync(zipPath, description, ct);
}

/// <summary>Auto-send unavailable/disabled implementation.</summary>
public sealed class UnavailableReportSender : IReportSender
{
    /// <summary>
    /// Always false, so this sender never offers auto-send.
    /// </summary>
    public bool CanSend => false;
    /// <summary>
    /// Doesn't override the consent-flag overload, so that call also lands here. The result always
    /// fails and carries no ReportCode or ErrorKey.
    /// </summary>
    public Task<ReportSendResult> SendAsync(string zipPath, string description, CancellationToken ct)
        => Task.FromResult(new ReportSendResult(false, "not available"));
}
