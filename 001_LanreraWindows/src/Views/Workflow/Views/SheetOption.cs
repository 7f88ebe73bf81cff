namespace Lanrera.Windows.Views.Workflow.Views;

/// <summary>
/// A selectable entry for the overlay picker.
/// Subtitle stays per-row (it varies among options).
/// </summary>
public sealed record SheetOption(
    string Id,
    string Name,
    string Subtitle,
    bool IsSelected,
    bool IsOtherWorkflow = false,
    string OwnerTooltip = "");
