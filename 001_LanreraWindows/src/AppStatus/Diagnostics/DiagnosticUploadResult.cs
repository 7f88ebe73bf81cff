namespace Lanrera.Windows.AppStatus.Diagnostics;

/// <summary>
/// Outcome of one problem-report upload: the status, the HTTP code (null without a response), the
/// id the server filed it under, the bundle size, the time taken and the server's error code.
/// </summary>
public sealed record DiagnosticUploadResult(
    DiagnosticUploadStatus Status,
    int? HttpStatus,
    string? ServerReportId,
    long Bytes,
    long ElapsedMs,
    string? ServerErrorCode);
