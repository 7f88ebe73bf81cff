namespace Lanrera.Windows.Views.Insights;

/// <summary>카드 배치 규칙의 모양 — 한 장, 두 장 나란히, 왼쪽 한 장과 오른쪽 여러 장.</summary>
public enum InsightLayoutKind
{
    Single,
    Pair,
    LeftRight,
}

/// <summary>배치 규칙으로 만든 카드 한 줄의 모양(<see cref="InsightLayoutKind"/>와 같은 세 가지).</summary>
public enum InsightCardRowKind
{
    Single,
    Pair,
    LeftRight,
}
