namespace Lanrera.Windows.Views.Workflow.Views;

/// <summary>
/// One row of the documents list; texts arrive preformatted and ColorKey names the resource brush
/// matching ColorHex.
/// </summary>
public sealed record DocRow(
    Guid Id,
    string Title,
    string TimeText,
    string IconSymbol,
    string ColorHex,
    bool IsPinned,
    bool IsRead,
    bool IsSelected,
    string PinMenuLabel,
    string ColorKey);
