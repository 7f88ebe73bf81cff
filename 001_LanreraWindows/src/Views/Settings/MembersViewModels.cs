namespace Lanrera.Windows.Views.Settings;

/// <summary>역할 표시명으로 바뀐 구성원 행 — 코어/공개 이메일·이니셜·제거 가능 여부 (<c>members.tsx</c>의 <c>OrgMember</c> 최종 형태).</summary>
public sealed record OrgMemberRow(
    string Initial,
    string Email,
    string? OrgEmail,
    string RoleLabel)
{
    /// <summary>
    /// Both null and empty count as having no org email.
    /// </summary>
    public bool HasOrgEmail => !string.IsNullOrEmpty(OrgEmail);

    /// <summary>이 구성원에 코어 계정 이메일이 있는가 — 없으면 공개 이메일이 주된 표시.</summary>
    public bool HasCoreEmail => !string.IsNullOrEmpty(Email);

    /// <summary>화이트리스트 행 ID.</summary>
    public string? MemberRef { get; init; }

    public bool CanRemove { get; init; }

    /// <summary>이 구성원에게 소유권을 넘겨줄 수 있는가.</summary>
    public bool CanOfferOwnership { get; init; }

    /// <summary>주된 식별 문구.</summary>
    public string DisplayAddress => HasCoreEmail ? Email : OrgEmail ?? "";
}

/// <summary>도메인 화이트리스트 행 (web의 <c>OrgDomain</c>).</summary>
public sealed record OrgDomainRow(string Domain, string Note);
