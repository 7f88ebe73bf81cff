namespace Lanrera.Windows.Views.Insights.Charts;

/// <summary>One group of bars along the x-axis.</summary>
public sealed record BarGroup(string AxisLabel, IReadOnlyList<double> Values);

/// <summary>One cell of a distribution gauge.</summary>
public sealed record DistributionCell(string PercentText, string Label);

/// <summary>One row of a legend block — swatch colour + text label.</summary>
public sealed record LegendEntry(string Text, uint Color);

/// <summary>One slice of a donut.</summary>
public sealed record DonutSlice(double Value, uint Color, string Label);

/// <summary>Change of a value; null when there is none.</summary>
public sealed record DeltaValue(double? Delta);

/// <summary>One stat block inside a "biggest stats" row.</summary>
public sealed class BigStat
{
    /// <summary>
    /// Title and Value default to empty strings, never null, when left unset.
    /// </summary>
    public string Title { get; init; } = string.Empty;
    public string Value { get; init; } = string.Empty;
    /// <summary>
    /// Null means no change value is shown; a DeltaValue whose Delta is null also carries no
    /// change.
    /// </summary>
    public DeltaValue? Delta { get; init; }
    public string? PrevText { get; init; }
    public bool AlignRight { get; init; }
}

/// <summary>Chart badge — text with a colour.</summary>
public sealed record ChartBadge(string Text, uint Color);

/// <summary>One stacked bar with its segments and legend.</summary>
public sealed class StackedBarBlock
{
    /// <summary>Optional total for the bar.</summary>
    public double? Total { get; init; }
    /// <summary>
    /// Defaults to an empty list, so a block built without segments or legend has empty collections
    /// rather than null ones.
    /// </summary>
    public IReadOnlyList<ChartSegment> Segments { get; init; } = new List<ChartSegment>();
    public IReadOnlyList<LegendEntry> Legend { get; init; } = new List<LegendEntry>();
    /// <summary>
    /// Used when the initializer does not set a height; 14 is the default.
    /// </summary>
    public double Height { get; init; } = 14;
}
