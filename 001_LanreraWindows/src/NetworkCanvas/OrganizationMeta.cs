namespace Lanrera.Windows.NetworkCanvas;

/// <summary>
/// 조직 카드의 로컬 메타 — 설명, 캔버스 위치·크기, 색, 분류 근거, 요약 때의 멤버 해시.
/// 값이 없으면 null(비움).
/// </summary>
public sealed record OrganizationMeta
{
    /// <summary>조직 ID(문자열).</summary>
    public string Id { get; init; } = string.Empty;

    /// <summary>조직 이름.</summary>
    public string Name { get; init; } = string.Empty;

    public string? DescriptionText { get; init; }

    public double? PositionX { get; init; }

    public double? PositionY { get; init; }

    public double? Width { get; init; }

    public double? Height { get; init; }

    /// <summary>#RRGGBB 또는 null.</summary>
    public string? ColorHex { get; init; }

    public string? CategorizationReason { get; init; }

    public string? SummaryMemberHash { get; init; }

    public DateTime? UpdatedAt { get; init; }
}
