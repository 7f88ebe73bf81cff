namespace Lanrera.Windows.ViewModels;

/// <summary>
/// One row of a mail list, as the cells, cards, panes and proposal banners read it.
/// A stored mail (<see cref="Lanrera.Windows.Models.EmailEntity"/>) is the row.
/// </summary>
public interface IMailRow
{
    string Id { get; }
    string? AccountEmail { get; }
    string? Email { get; }
    string? Sender { get; }
    string? Subject { get; }
    DateTime? Timestamp { get; }
    string? RfcMessageID { get; }
    string? DedupeKey { get; }
    string? AnchorURI { get; }
    string? AiSummary { get; }
    string? FolderRole { get; }
    string? InboxType { get; }
    bool IsArchived { get; }
    IReadOnlyList<string> LabelList { get; }
    string BodySignature { get; }
}
