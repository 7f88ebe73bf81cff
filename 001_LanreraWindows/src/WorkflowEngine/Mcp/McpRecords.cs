namespace Lanrera.Windows.WorkflowEngine.Mcp;

/// <summary>One inbox message as the mail search / inbox-status tools render it.</summary>
public sealed record McpMailOverviewEntry(
    string Id,
    string Subject,
    string SenderEmail,
    string SenderName,
    string Inbox,
    bool IsRead,
    bool HasAttachments,
    int AttachmentCount,
    string? AiSummary,
    DateTime? Timestamp);

/// <summary>Body-only detail view of one message.</summary>
public sealed record McpMailDetailEntry(
    string Subject,
    string SenderEmail,
    string BodySnippet,
    DateTime? Timestamp);

/// <summary>A frequent sender, with whether the mail belongs to the account's organization.</summary>
public sealed record McpSenderStat(string SenderEmail, string SenderName, int Count, bool BelongsToOrganization);

/// <summary>A message contact of the account: address, display name, and message count.</summary>
public sealed record McpContact(string Email, string DisplayName, int MessageCount);

/// <summary>An organization's id, name, and member email addresses.</summary>
public sealed record McpOrganization(string Id, string Name, IReadOnlyList<string> MemberEmails);

/// <summary>
/// Result of adding contacts to an organization. <see cref="Detailed"/> marks whether the
/// outcome carries the full report.
/// </summary>
public sealed record McpMemberAddOutcome(
    bool OrganizationFound,
    IReadOnlyList<string> Added,
    IReadOnlyList<string> NotContacts,
    int AlreadyMembers,
    bool Detailed = true)
{
    /// <summary>User-facing reason for an address that is not a contact of the account.</summary>
    public const string NotContactReason = "not a contact of the signed-in account";

    /// <summary>No organization with the requested name exists.</summary>
    public static McpMemberAddOutcome NotFound { get; } = new(
        false, Array.Empty<string>(), Array.Empty<string>(), 0);

    /// <summary>Whether the add succeeded: a found organization, and either a new member or no address rejected as a non-contact.</summary>
    public bool Succeeded => OrganizationFound && (Added.Count > 0 || NotContacts.Count == 0);
}
