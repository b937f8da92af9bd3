namespace VALNOTRA.Desktop.Diagnostics.Report;

/// <summary>
/// 上报结果：是否成功，加上 Code、ErrorKey 与 Detail。
/// </summary>
public sealed record UploadOutcome(
    bool Ok,
    string? Code,
    string? ErrorKey,
    string? Detail);
