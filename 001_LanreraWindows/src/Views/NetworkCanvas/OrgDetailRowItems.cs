namespace Lanrera.Windows.Views.NetworkCanvas;

/// <summary>조직 흐름 한 줄 — 월, 건수 라벨, 그 달의 메일 제목들.</summary>
public sealed record OrgFlowEntryItem(string Month, string CountText, IReadOnlyList<string> Subjects);

/// <summary>조직 멤버 한 줄 — 이니셜 아바타, 이름, 이메일, 건수 라벨.</summary>
public sealed record OrgMemberRowItem(string Initial, string AvatarColorHex, string DisplayName, string Email, string CountText);
