namespace Lanrera.Avalonia.Views.Workflow.Editor;

/// <summary>
/// View-model for one phase chip in the rail header's phase row.
/// <see cref="IsActive"/> signals that this phase emitted events during
/// the current run.
/// </summary>
public sealed record DebugPhaseChip(string Phase, bool IsActive);
