/*
 * Save outcome: status, report id, optional zip path and size, and error type.
 */
namespace Lanrera.Windows.AppStatus.Diagnostics;

public sealed record DiagnosticSaveResult(
    DiagnosticBundleStatus Status,
    string ReportId,
    string? ZipPath,
    long ZipBytes,
    string? ErrorType);
