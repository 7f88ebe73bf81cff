namespace Lanrera.Windows.Views.Workflow.Views;

/// <summary>
/// A type-filter chip; a null Key stands for "all".
/// </summary>
public sealed record DocFilterOption(
    string? Key,
    string Title,
    bool IsSelected);
