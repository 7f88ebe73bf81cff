namespace Lanrera.Windows.NetworkCanvas;

/// <summary>
/// 조직 추천 한 건 — 새 조직 제안이거나(<see cref="TargetOrganizationName"/> 없음),
/// 이름이 같은 기존 조직에 멤버를 더하는 제안(<see cref="IsAddition"/>).
/// </summary>
public sealed record OrganizationSuggestion(
    string Id,
    string Name,
    string Description,
    IReadOnlyList<string> MemberEmails)
{
    public string? CategorizationReason { get; init; }

    public string? ClusterType { get; init; }

    public string? NamingEvidence { get; init; }

    /// <summary>제안 종류(서버 kind) — 기본 "organization".</summary>
    public string? Kind { get; init; }

    public IReadOnlyList<string>? Brands { get; init; }

    /// <summary>멤버를 더할 기존 조직의 이름 — 새 조직 제안이면 null.</summary>
    public string? TargetOrganizationName { get; init; }

    /// <summary>추가 제안일 때 대상 조직에 이미 있는 멤버.</summary>
    public IReadOnlyList<string> ExistingMemberEmails { get; init; } = Array.Empty<string>();

    /// <summary>배치 근거 — company / identity(코드가 정함) · ai · mixed. 서버 제안이면 null.</summary>
    public string? PlacementBasis { get; init; }

    /// <summary>기존 조직에 멤버를 더하는 제안인가.</summary>
    public bool IsAddition => !string.IsNullOrWhiteSpace(TargetOrganizationName);

    /// <summary>AI가 판단한 제안인가 — 회사·바닥글 규칙으로 코드가 정한 배치는 아니다.</summary>
    public bool IsAiDecision => PlacementBasis is not (OrgPlacement.BasisCompany or OrgPlacement.BasisIdentity);

    /// <summary>
    /// 거절로 기록할 주소 — 추가 제안은 기존 멤버와 새 멤버를 함께(기존 조직과 겹치는 묶음만 거절로 본다),
    /// 새 조직은 멤버 전부.
    /// </summary>
    public IReadOnlyList<string> RejectionEmails => IsAddition
        ? ExistingMemberEmails.Concat(MemberEmails).Distinct(StringComparer.OrdinalIgnoreCase).ToList()
        : MemberEmails;

    /// <summary>
    /// 항목별 거절 묶음 — 추가 제안은 새 멤버마다 「기존 멤버 + 그 사람」, 새 조직은 멤버 묶음 하나.
    /// </summary>
    public IReadOnlyList<IReadOnlyList<string>> RejectionSets => IsAddition
        ? MemberEmails
            .Select(m => (IReadOnlyList<string>)ExistingMemberEmails.Append(m).Distinct(StringComparer.OrdinalIgnoreCase).ToList())
            .ToList()
        : new[] { MemberEmails };

    /// <summary>근거 줄 — 근거가 있으면 "⊛ from: …", 없으면 "⊛ coordination mail detected".</summary>
    public string NamingEvidenceLabel => string.IsNullOrWhiteSpace(NamingEvidence)
        ? "⊛ coordination mail detected"
        : "⊛ from: " + NamingEvidence.Trim();

    /// <summary>종류 칩 — 묶음 유형이 있으면 그것, 없으면 kind.</summary>
    public string KindLabel => !string.IsNullOrWhiteSpace(ClusterType) ? ClusterType! : (Kind ?? "organization");

    public IReadOnlyList<string> BrandChips => Brands ?? Array.Empty<string>();
}
