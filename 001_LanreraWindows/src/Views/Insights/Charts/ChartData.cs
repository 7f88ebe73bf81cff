namespace Lanrera.Windows.Views.Insights.Charts;

/// <summary>
/// 비례 막대 한 행 {라벨, 채움 비율 0~1, 값 표시, 채움 색상, 뒤쪽 문구}.
/// </summary>
public sealed record ProgressRow(string Label, double Ratio, string ValueText, uint Fill, string? Trailing = null);

/// <summary>차트 조각 하나 {값, 색상, 라벨}.</summary>
public sealed record ChartSegment(double Value, uint Color, string? Label = null);

/// <summary>
/// 세로 막대 한 값 {값, 축 라벨, 값 표시 여부}.
/// </summary>
public sealed record VerticalBar(double Value, string AxisLabel, bool ShowValue = true);
