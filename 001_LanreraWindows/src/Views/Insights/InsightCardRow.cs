namespace Lanrera.Windows.Views.Insights;

/// <summary>
/// 카드 간 후보 페어링이 만든 한 줄(row) — 사이클마다 다시 만들지 않도록 Per-Card Cache(= VM의 Lazy)
/// 에 붙는다. `InsightCardRow`의 3-케이스(Single/Pair/LeftRight)를 그대로 보존한다.
/// </summary>
public sealed class InsightCardRow
{
    public InsightCardRowKind Kind { get; }
    public InsightSectionCardViewModel? Left { get; }     // Single 또는 LeftRight의 좌측
    public InsightSectionCardViewModel? Right { get; }    // Pair의 우측
    /// <summary>
    /// Holds the right-hand cards in order and is never null; Single and Pair rows get an empty
    /// array.
    /// </summary>
    public IReadOnlyList<InsightSectionCardViewModel> Rights { get; }  // LeftRight의 우측들(행 수)

    private InsightCardRow(InsightCardRowKind kind, InsightSectionCardViewModel? left,
        InsightSectionCardViewModel? right, IReadOnlyList<InsightSectionCardViewModel> rights)
    {
        Kind = kind;
        Left = left;
        Right = right;
        Rights = rights;
    }

    public static InsightCardRow Single(InsightSectionCardViewModel c) => new(InsightCardRowKind.Single, c, null, Array.Empty<InsightSectionCardViewModel>());
    public static InsightCardRow Pair(InsightSectionCardViewModel a, InsightSectionCardViewModel b) => new(InsightCardRowKind.Pair, a, b, Array.Empty<InsightSectionCardViewModel>());
    public static InsightCardRow LeftRight(InsightSectionCardViewModel left, IReadOnlyList<InsightSectionCardViewModel> rights) =>
        new(InsightCardRowKind.LeftRight, left, null, rights);

    /// <summary>
    /// Yields cards left first, then right, then the rights in order; at most one of Right and
    /// Rights has items for any kind.
    /// </summary>
    public IEnumerable<InsightSectionCardViewModel> AllCards
    {
        get
        {
            if (Left is not null) yield return Left;
            if (Right is not null) yield return Right;
            foreach (var r in Rights) yield return r;
        }
    }
}
