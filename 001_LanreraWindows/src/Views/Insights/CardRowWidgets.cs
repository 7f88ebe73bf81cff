namespace Lanrera.Windows.Views.Insights;

/// <summary>A "Label  Value" row.</summary>
public sealed record CardRow(string Label, string Value);

/// <summary>A list-row item (icon-free content; the host card owns the chrome).</summary>
public sealed record CardListItem(string Primary, string Secondary, string Trailing);

/// <summary>An axis with its best and worst entries.</summary>
public sealed record BestWorstRow(string Axis, string Best, string Worst);
