namespace Lanrera.Windows.Views.Insights;

/// <summary>드릴다운 카드 종류 — 섹션 타입에서 정해지고, 뷰가 어느 하위 뷰 모델을 그릴지 고른다.</summary>
public enum DrilldownKind
{
    MailOverview,
    MailActivity,
    Features,
    Relationship,
    Inbound,
    ListDetail,
    Generic,
}
