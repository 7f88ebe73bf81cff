using Lanrera.Windows.NetworkCanvas.Models;
using Lanrera.Windows.Utilities;
using Lanrera.Windows.ViewModels;

namespace Lanrera.Windows.Views.NetworkCanvas;

/// <summary>
/// 메일·멤버 목록 하단 그리드의 조직 타일 모델 — 원형 카드와 같은 명사·같은 컬러.
/// </summary>
public sealed class OrganizationCardItem
{
    public string Id { get; }
    public string Name { get; }

    /// <summary>표시 레이블 — "{n}명의 멤버". 카드 본문 메타 라벨과 검색 대상에 쓴다.</summary>
    public string MemberSummary { get; }

    /// <summary>조직 설명(있으면) — 카드의 2행.</summary>
    public string? DescriptionText { get; }

    /// <summary>조직 컬러(색이 없거나 미지 hex면 회색 폴백).</summary>
    public uint ColorArgb { get; }

    /// <summary>멤버 아바타(최대 4개) — InitialsAvatar와 같은 모양(이니셜 원).</summary>
    public IReadOnlyList<OrgCardAvatarItem> Avatars { get; }

    /// <summary>초과 멤버 표기("+3") — 5명 이상일 때.</summary>
    public string? OverflowText { get; }
    public bool HasOverflow => OverflowText is not null;

    /// <summary>멤버 라벨("1 members"·"1명의 멤버") — 표시 전용(MemberSummary는 검색 호환 유지).</summary>
    public string MembersCountText { get; }
    /// <summary>관련 메일 라벨("3 emails") — 멤버 연락처의 메일 수 합계.</summary>
    public string MailCountText { get; }

    /// <summary>1문장 설명 — 없으면 줄을 차지하지 않는다.</summary>
    public string? SummaryText { get; }
    public bool HasSummary => SummaryText is not null;

    public OrganizationCardItem(OrganizationNode node, NetworkCanvasViewModel vm)
    {
        Id = node.Id;
        Name = node.Name;
        // Built with the same key and count as MembersCountText, but kept as a separate property
        // for search.
        MemberSummary = TryLoc()?.L("network.membersCount", node.MemberEmails.Count) ?? $"{node.MemberEmails.Count} members";
        DescriptionText = node.DescriptionText;
        ColorArgb = (node.ColorHex is not null ? ColorHex.FromHex(node.ColorHex) : null) ?? 0xFF808080; // 회색 폴백

        // Case-insensitive lookup, and the first contact for an address wins when AllContactNodes
        // has duplicates.
        var byEmail = new Dictionary<string, CapsuleNode>(StringComparer.OrdinalIgnoreCase);
        foreach (var c in vm.AllContactNodes)
        {
            if (!byEmail.ContainsKey(c.Email)) byEmail[c.Email] = c;
        }
        Avatars = node.MemberEmails
            .Take(4)
            .Select(email =>
            {
                // A member with no contact node still gets an avatar, lettered from the email.
                byEmail.TryGetValue(email, out var contact);
                return new OrgCardAvatarItem(AvatarInitial(contact?.DisplayName, email), AvatarColorHex(vm, email));
            })
            .ToList();
        var extra = node.MemberEmails.Count - 4;
        // Example: 7 members shows 4 avatars and "+3"; 4 or fewer shows no overflow.
        OverflowText = extra > 0 ? $"+{extra}" : null;

        var loc = TryLoc();
        var memberCount = node.MemberEmails.Count;
        MembersCountText = loc?.L("network.membersCount", memberCount) ?? $"{memberCount} members";
        // Mail count sums EmailCount over every contact whose address is a member, so duplicate
        // contact nodes for one address are each counted, unlike the avatar lookup.
        var memberSet = node.MemberEmails.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var mailCount = vm.AllContactNodes.Where(c => memberSet.Contains(c.Email)).Sum(c => c.EmailCount);
        MailCountText = loc?.L("network.mailCount", mailCount) ?? $"{mailCount} emails";
        SummaryText = FirstNonEmpty(node.DescriptionText, node.CategorizationReason);
    }

    /// <summary>설명 줄 폴백 — 사용자 설명 → 구분 사유(AI가 이 조직에 두기로 한 판단).
    /// 사용자가 적은 설명이 우선 — 손댄 값은 항상 이긴다.</summary>
    private static string? FirstNonEmpty(string? first, string? second)
    {
        // User description wins over the categorization reason; both are trimmed, and
        // whitespace-only values are skipped.
        if (!string.IsNullOrWhiteSpace(first)) return first.Trim();
        if (!string.IsNullOrWhiteSpace(second)) return second.Trim();
        return null;
    }

    /// <summary>카드·에디터 아바타 글자 — 표시 이름(없으면 이메일 @ 앞부분)의 첫 글자를 대문자로. 빈 값이면 "?".</summary>
    private static string AvatarInitial(string? displayName, string email)
    {
        string source;
        if (string.IsNullOrEmpty(displayName))
        {
            var head = email.Split('@').FirstOrDefault();
            // An address starting with "@" has an empty head, so the whole email is used; an empty
            // email yields "?".
            source = head is { Length: > 0 } ? head : email;
        }
        else
        {
            source = displayName;
        }
        return source.Length > 0 ? char.ToUpperInvariant(source[0]).ToString() : "?";
    }

    /// <summary>아바타 컬러 — 캔버스의 사람 색 규칙(PersonColorHexFor)과 같다.</summary>
    private static string AvatarColorHex(NetworkCanvasViewModel vm, string email)
        => vm.PersonColorHexFor(email);

    /// <summary>XAML 라벨용 LocalizationManager 해석 — WorkflowPickerCard 선례(예외 없이 null → 카탈로그 폴백).</summary>
    private static LocalizationManager? TryLoc()
    {
        try { return AppServices.Get<LocalizationManager>(); }
        catch { return null; }
    }
}
