namespace Lanrera.Windows.Views.Workflow.Views;

/// <summary>
/// The document shown in the content pane; Content is the stored body as is.
/// </summary>
public sealed record DocDetail(
    Guid Id,
    string Title,
    string TypeName,
    string IconSymbol,
    string ColorHex,
    string TimeText,
    string Content,
    bool IsPinned,
    string ColorKey);
