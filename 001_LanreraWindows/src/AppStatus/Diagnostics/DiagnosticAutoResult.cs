namespace Lanrera.Windows.AppStatus.Diagnostics;

/// <summary>자동 수집 결정 결과 — 보고서(공유 사본) 또는 폴더(내 손자국)를 만들지, 건너뛰는지.</summary>
public sealed record DiagnosticAutoResult(DiagnosticReportOrigin Origin, DiagnosticAutoDecision Decision, string? ReportId = null, string? Code = null);
