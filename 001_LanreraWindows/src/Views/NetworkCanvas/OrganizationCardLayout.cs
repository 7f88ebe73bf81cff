namespace Lanrera.Windows.Views.NetworkCanvas;

/// <summary>
/// 조직 카드의 세로 크기 — 멤버 줄이 카드 안에 들어가는 높이. 줄 배치는
/// <see cref="Lanrera.Windows.NetworkCanvas.GraphLayoutEngine.ArrangeContacts"/> 와 같은 수치(머리 56, 안쪽 여백 16,
/// 첫 줄 17 아래, 줄 간격 42, 줄 반높이 16)를 쓴다.
/// </summary>
public static class OrganizationCardLayout
{
    private const double HeaderTop = 56, Padding = 16, FirstRowOffset = 17, RowSpacing = 42, HalfRow = 16;

    /// <summary>멤버가 없어도 머리와 빈 자리를 보이는 최소 높이.</summary>
    public const double MinHeight = HeaderTop + Padding + FirstRowOffset + HalfRow + Padding;

    /// <summary>멤버 <paramref name="memberCount"/>명이 모두 들어가는 높이(최소 <see cref="MinHeight"/>).</summary>
    public static double RequiredHeight(int memberCount)
    {
        if (memberCount <= 0) return MinHeight;
        var lastRowCenter = HeaderTop + Padding + FirstRowOffset + (memberCount - 1) * RowSpacing;
        return Math.Max(MinHeight, lastRowCenter + HalfRow + Padding);
    }
}
