namespace Lanrera.Windows.NetworkCanvas;

/// <summary>
/// 서버가 보낸 조직 멤버십 제안 한 건 — 이 주소를 이 조직에 넣자는 것.
/// </summary>
/// <param name="Email">멤버로 넣을 주소.</param>
/// <param name="OrgId">서버 조직 ID.</param>
/// <param name="OrgName">조직 이름.</param>
/// <param name="MatchReason">서버 match_reason (domain 등, 없으면 빈 문자열).</param>
public sealed record OrgMembershipSuggestion(string Email, string OrgId, string OrgName, string? MatchReason)
{
    /// <summary>중복·무시 기억 키 — 소문자 주소와 조직 ID.</summary>
    public string DedupeKey => Email.Trim().ToLowerInvariant() + "|" + OrgId;
}
