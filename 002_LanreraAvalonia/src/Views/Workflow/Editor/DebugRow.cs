namespace Lanrera.Avalonia.Views.Workflow.Editor;

/// <summary>
/// One entry in the debug rail's list. Wraps a workflow trace entry with
/// the view-only state (<see cref="IsExpanded"/>) plus pre-formatted
/// display strings so the DataTemplate stays trivial.
/// </summary>
/// <param name="Id">Stable cross-row identity.</param>
/// <param name="Phase">Phase of the trace entry, e.g. <c>start</c> / <c>node</c> / <c>complete</c> / <c>error</c>.</param>
/// <param name="PhaseBrushKey">Theme resource key for the phase-colored swatch.</param>
/// <param name="ShortNodeId">Short display form of the trace entry's node id.</param>
/// <param name="TimeText">Pre-formatted relative-time string.</param>
/// <param name="DurationText">Pre-formatted duration string.</param>
/// <param name="Input">Trace entry's Input snapshot, forwarded raw.</param>
/// <param name="Output">Trace entry's Output snapshot, forwarded raw.</param>
/// <param name="IsExpanded">Whether the in/out block is visible.</param>
public sealed record DebugRow(
    System.Guid Id,
    string Phase,
    string PhaseBrushKey,
    string ShortNodeId,
    string TimeText,
    string DurationText,
    string? Input,
    string? Output,
    bool IsExpanded)
{
    /// <summary>
    /// Icon key for the row's chevron, computed from
    /// <see cref="IsExpanded"/>.
    /// </summary>
    public string Chevron => IsExpanded ? "chevron.up" : "chevron.down";
}
