using System.Collections.Generic;
using Lanrera.Windows.ViewModels;

namespace Lanrera.Windows.AppStatus.Diagnostics;

/// <summary>
/// 진단 패키지에 동봉할 외부 아티팩트 한 건. 파일 바이트와 패키지 안에서의 분류만 가진다.
/// </summary>
public sealed record DiagnosticAttachment(DiagnosticAttachmentKind Kind, byte[] Bytes);

/// <summary>
/// 진단 패키지 대시보드에 표시하는 zip 구성 한 줄.
/// </summary>
public sealed record DiagnosticBundleEntry(string Name, long Bytes, DiagnosticEntryKind Kind);

/// <summary>진단 패키지(zip) 생성 옵션.</summary>
public sealed record DiagnosticBundleOptions
{
    public string? Description { get; init; }
    /// <summary>
    /// Defaults to whether diagnostic mode is on when the options are created, so callers that
    /// never set it follow the current mode.
    /// </summary>
    public bool IncludeDetailLines { get; init; } = DiagnosticMode.IsOn;
    /// <summary>
    /// Org Proposal 좌측 메뉴 분석 HTML 보관 여부 — 진단 패키지의 별도 선택 항목이다.
    /// </summary>
    public bool IncludeOrgProposalTraces { get; init; }
    /// <summary>
    /// 사용자가 "파일 첨부" 단계에서 고른 외부 아티팩트. 여러 개 동봉할 수 있다.
    /// </summary>
    public IReadOnlyList<DiagnosticAttachment> Attachments { get; init; } = [];
}
