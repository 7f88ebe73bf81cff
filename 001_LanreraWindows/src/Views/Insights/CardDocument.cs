namespace Lanrera.Windows.Views.Insights;

/// <summary>카드 글자 두께(뷰가 FontWeight로 바꾼다).</summary>
public enum CardWeight
{
    Normal,
    Medium,
    SemiBold,
    Bold,
}

/// <summary>카드 줄의 글자 조각 하나 — 글자, 크기·두께, 점·배지, 정렬·줄임, 앞 간격과 올림.</summary>
public sealed record CardText(string Title)
{
    public double FontSize { get; init; } = 12;
    public double LineHeight { get; init; } = double.NaN;
    public int MaxLines { get; init; }
    public CardWeight FontWeight { get; init; }
    public double TitleWidth { get; init; } = double.NaN;
    /// <summary>보조(회색) 글자.</summary>
    public bool IsSection { get; init; }
    public bool IsRight { get; init; }
    public bool IsCenter { get; init; }
    public bool IsTrim { get; init; }
    public bool IsWrap { get; init; }
    /// <summary>Argb 색을 쓴다.</summary>
    public bool IsCustom => Argb is not null;
    public uint? Argb { get; init; }
    public uint? DotColor { get; init; }
    public bool ShowDot => DotColor is not null;
    public double DotSize { get; init; } = 6;
    public double DotGap { get; init; } = 4;
    public uint? BadgeColor { get; init; }
    public bool HasBadge => BadgeColor is not null;
    public bool BadgeCapsule { get; init; }
    public double GapBefore { get; init; }
    public double Lift { get; init; }
}

/// <summary>글자 조각을 한 줄에 흘리는 줄.</summary>
public sealed record CardLine(IReadOnlyList<CardText> Items)
{
    public double Spacing { get; init; } = 8;
    public bool Baseline { get; init; }
    public CardAlign Align { get; init; }
}

/// <summary>줄을 세로로 쌓는 열.</summary>
public sealed record CardColumn(IReadOnlyList<CardLine> Lines)
{
    public double Spacing { get; init; }
}

/// <summary>격자 표의 한 행 — 칸 글자, 줄무늬, 아래 구분선, 안쪽 여백.</summary>
public sealed record GridRow(IReadOnlyList<CardText> Cells)
{
    public bool IsStriped { get; init; }
    public bool ShowSeparator { get; init; } = true;
    public double PadH { get; init; } = 12;
    public double PadV { get; init; } = 6;
}

/// <summary>여러 줄 블록.</summary>
public sealed record LinesBlock(IReadOnlyList<CardLine> Lines) : CardBlock
{
    public double PadLeft { get; init; }
}

/// <summary>열 여러 개를 가로로 놓는 블록.</summary>
public sealed record CellsBlock(IReadOnlyList<CardColumn> Columns) : CardBlock
{
    public double PadLeft { get; init; }
    public double ColumnSpacing { get; init; } = 12;
}

/// <summary>가는 구분선.</summary>
public sealed record DividerBlock : CardBlock
{
    public double PadV { get; init; } = 6;
}

/// <summary>테두리를 두를 수 있는 격자 표.</summary>
public sealed record GridTableBlock(IReadOnlyList<GridRow> Rows) : CardBlock
{
    public bool Bordered { get; init; }
}

/// <summary>사람 한 줄 — 앞 글자, 이름, 뒤 글자.</summary>
public sealed record PersonRowBlock(CardText Lead, CardText Name, CardText Trailing) : CardBlock
{
    public double PadV { get; init; } = 4;
    public double Spacing { get; init; } = 8;
}

/// <summary>빈 세로 간격.</summary>
public sealed record SpacerBlock(double Height) : CardBlock;

/// <summary>왼쪽·가운데·오른쪽 세 열 줄. 가운데는 IsActive일 때만.</summary>
public sealed record ColumnsBlock(CardColumn? Items, CardColumn? Content, CardColumn? ActionContent) : CardBlock
{
    public bool IsActive { get; init; } = true;
}

/// <summary>색 바탕 위 본문과 곁 메모.</summary>
public sealed record TintedBlock(CardColumn Main, uint BackgroundArgb) : CardBlock
{
    public CardColumn? Note { get; init; }
    public bool HasNote => Note is not null;
}

/// <summary>라벨 — 비율 막대 — 값 한 줄.</summary>
public record BarBlock(CardText Label, double Ratio, uint ColorArgb, CardText ValueText) : CardBlock
{
    public double BarHeight { get; init; } = 8;
}

/// <summary>글 흐름 안의 비율 막대 줄(모양은 <see cref="BarBlock"/>과 같다).</summary>
public sealed record InlineBarBlock(CardText Label, double Ratio, uint ColorArgb, CardText ValueText)
    : BarBlock(Label, Ratio, ColorArgb, ValueText);

/// <summary>이름 — 값 표 한 행.</summary>
public sealed record TableRowItem(string Label, string Value)
{
    public bool IsStriped { get; init; }
    public bool ShowSeparator { get; init; } = true;
}

/// <summary>이름 — 값 표.</summary>
public sealed record TableBlock(IReadOnlyList<TableRowItem> Rows) : CardBlock;

/// <summary>누적 막대 하나.</summary>
public sealed record StackBarBlock(IReadOnlyList<Charts.ChartSegment> Segments) : CardBlock
{
    public double? Total { get; init; }
    public double BarHeight { get; init; } = 10;
    public double Gap { get; init; } = 2;
    public double Corner { get; init; } = 3;
}

/// <summary>세로 막대들.</summary>
public sealed record VBarsBlock(IReadOnlyList<Charts.VerticalBar> Bars) : CardBlock
{
    public double Height { get; init; } = 120;
}

/// <summary>도구·항목 줄 목록.</summary>
public sealed record ToolListBlock(IReadOnlyList<CardLine> Items) : CardBlock;

/// <summary>배지 글자들을 한 줄에.</summary>
public sealed record PillBlock(IReadOnlyList<CardText> Items) : CardBlock;

/// <summary>도넛과 가운데 합계, 범례.</summary>
public sealed record DonutBlock(IReadOnlyList<Charts.DonutSlice> Slices, string TotalText) : CardBlock
{
    public IReadOnlyList<Charts.LegendEntry> Legend { get; init; } = Array.Empty<Charts.LegendEntry>();
}

/// <summary>큰 제목과 부제.</summary>
public sealed record HeadlineBlock(string Title, string? Subtitle) : CardBlock;
