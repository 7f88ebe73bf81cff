namespace Lanrera.Avalonia.Services;

/// <summary>One choice of the drilldown's child-view selector: its name and whether it is the one shown.</summary>
public sealed record InsightChildSlot(string Name, bool IsSelected);

/// <summary>One course chip of the drilldown's completed/upcoming lists: title, kind label and the kind's ARGB colour.</summary>
public sealed record InsightCourseRef(string DisplayTitle, string KindLabel, uint KindColor);
