using Lanrera.Windows.WorkflowEngine.Store;

namespace Lanrera.Windows.WorkflowEngine.Mcp;

// ─────────────────────────── Email ───────────────────────────

public sealed record McpMailRef(
    string              Id,
    string              Subject,
    string              SenderEmail,
    string              SenderName,
    string              AccountEmail,
    bool                IsRead,
    bool                IsFlagged,
    bool                IsOutgoing,
    long                ThreadId,
    DateTime?           Timestamp,
    string              ToRecipients,
    string              RfcMessageId,
    string              BodyPlain,
    bool                HasAttachments,
    int                 AttachmentCount,
    IReadOnlyList<McpAttachment> Attachments,
    IReadOnlyList<string>?       References = null);

/// <summary>
/// Filter set for email search. The keyword lists default to empty and the scalar filters to null,
/// so a query built with no initializers sets none of them.
/// </summary>
public sealed class McpEmailSearchQuery
{
    /// <summary>
    /// AnyOf, AllOf and NoneOf hold keyword terms matched at least once, all together, or not at
    /// all.
    /// </summary>
    public IReadOnlyList<string> AnyOf { get; init; } = [];
    public IReadOnlyList<string> AllOf { get; init; } = [];
    public IReadOnlyList<string> NoneOf { get; init; } = [];
    public string? SearchText { get; init; }
    public string? BodyQuery { get; init; }
    public string? FulltextQuery { get; init; }
    /// <summary>Precomputed MCP expansion string. When set, the runtime uses
    /// this verbatim in place of the MATCH string it would otherwise derive
    /// from BodyQuery/FulltextQuery/SearchText. Used by the in-app unified
    /// search so tool, backend and UI all produce the same result set for the
    /// same user input.</summary>
    public string? BroadQuery { get; init; }
    public string? SenderName { get; init; }
    public string? Recipient { get; init; }
    public string? Label { get; init; }
    public bool? HasAttachment { get; init; }
    public string? Sender { get; init; }
    public string? Folder { get; init; }
    public DateTime? DateFrom { get; init; }
    public DateTime? DateTo { get; init; }
    public bool? IsRead { get; init; }
    public string? Account { get; init; }
    /// <summary>
    /// Result cap, defaulting to 50 when not set.
    /// </summary>
    public int Limit { get; init; } = 50;
}

// ─────────────────────────── Contacts ───────────────────────────

public interface IMcpContactService
{
    Task<IReadOnlyList<McpContact>> SearchContactsAsync(string query, int limit, CancellationToken ct = default);
    Task<string?> DisplayNameAsync(string email, CancellationToken ct = default);

    /// <summary>Fetches all organizations with their members from the remote source.</summary>
    Task<IReadOnlyList<McpOrganization>> FetchOrganizationsAsync(CancellationToken ct = default);

    /// <summary>
    /// Returns the created organization, so callers receive its id without refetching.
    /// </summary>
    Task<McpOrganization> CreateOrganizationAsync(string name, IReadOnlyList<string> memberEmails, CancellationToken ct = default);

    /// <summary>Returns false when the source does not support remote organizations.</summary>
    Task<bool> AddMembersAsync(IReadOnlyList<string> emails, string organizationId, CancellationToken ct = default);

    /// <summary>
    /// Adds members with a per-email outcome breakdown (added/skipped/failed
    /// plus HTTP status on failure) for diagnostic callers. Default
    /// implementation maps the bool result so existing implementors keep
    /// compiling — providers that care about rich diagnostics override.
    /// </summary>
    async Task<McpMemberAddOutcome> AddMembersDetailedAsync(
        IReadOnlyList<string> emails, string organizationId, CancellationToken ct = default)
    {
        // Default path for implementors that only provide the bool overload; the per-email
        // breakdown is never filled in here, so a caller cannot tell which emails were added or
        // why one failed.
        var ok = await AddMembersAsync(emails, organizationId, ct).ConfigureAwait(false);
        // On success every email is treated as added, with empty skipped and failed lists and a
        // status of 0. On false, the NotFound template is reused with Detailed cleared, marking
        // the result as a coarse fallback and not a real per-email report.
        return ok
            ? new McpMemberAddOutcome(true, Array.Empty<string>(), Array.Empty<string>(), 0)
            : McpMemberAddOutcome.NotFound with { Detailed = false };
    }
}

// ─────────────────────────── DataSheets ───────────────────────────

public interface IMcpDataSheetStore
{
    /// <summary>
    /// Both sheet loaders return null when the sheet cannot be found, not an exception.
    /// </summary>
    Task<Core.WorkflowDataSheet?> LoadSheetAsync(string workflowId, string sheetId, CancellationToken ct = default);
    Task<Core.WorkflowDataSheet?> LoadSheetByIdOrNameAsync(string workflowId, string sheetIdOrName, CancellationToken ct = default);
    Task<IReadOnlyList<Core.WorkflowDataSheet>> LoadAllSheetsAsync(string workflowId, CancellationToken ct = default);
    Task<Core.WorkflowDataSheet> CreateSheetAsync(string workflowId, string name, IReadOnlyList<Config.DataSheetColumn> columns, CancellationToken ct = default);
    Task SaveSheetAsync(Core.WorkflowDataSheet sheet, CancellationToken ct = default);
    Task DeleteSheetAsync(string workflowId, string sheetId, CancellationToken ct = default);

    /// <summary>
    /// Returns the stored row, so callers can read the id it was given.
    /// </summary>
    Task<Core.DataSheetRow> AddRowAsync(string workflowId, string sheetId, IReadOnlyDictionary<string, string> cells, CancellationToken ct = default);
    Task UpdateRowAsync(string workflowId, string sheetId, string rowId, IReadOnlyDictionary<string, string> cells, CancellationToken ct = default);
    /// <summary>
    /// Takes a collection so several rows can be removed in one call.
    /// </summary>
    Task DeleteRowsAsync(string workflowId, string sheetId, IReadOnlyCollection<string> rowIds, CancellationToken ct = default);

    /// <summary>
    /// Imports CSV text as a brand-new sheet inside the given workflow and
    /// returns the resolved sheet name, so callers can address the new sheet
    /// without a separate lookup.
    /// </summary>
    Task<string> ImportCsvAsNewSheetAsync(
        string workflowId,
        string csvContent,
        string sheetName,
        CancellationToken ct = default);

    /// <summary>
    /// Merges CSV text into an existing sheet. Returns false when nothing
    /// was imported.
    /// </summary>
    Task<bool> ImportCsvAsync(string workflowId, string sheetId, string csvContent, CancellationToken ct = default);
    /// <summary>
    /// Returns the CSV text rather than writing a file, so the caller chooses where it goes.
    /// </summary>
    Task<string> ExportCsvAsync(string workflowId, string sheetId, CancellationToken ct = default);

    /// <summary>
    /// Loads a sheet by id or name, applies the caller's mutation, stamps
    /// UpdatedAt and saves it. Returns the saved sheet, or null when the
    /// sheet cannot be loaded.
    /// </summary>
    async Task<Core.WorkflowDataSheet?> MutateSheetAsync(
        string workflowId,
        string sheetId,
        Action<Core.WorkflowDataSheet> mutate,
        CancellationToken ct = default)
    {
        // The lookup accepts a sheet id or a sheet name even though the parameter is called
        // sheetId. A null result means nothing was mutated or saved.
        var sheet = await LoadSheetByIdOrNameAsync(workflowId, sheetId, ct).ConfigureAwait(false);
        if (sheet == null) return null;
        // The mutation runs on the loaded instance before the timestamp is set, so a mutate
        // callback cannot keep its own UpdatedAt value. If it throws, nothing is saved.
        mutate(sheet);
        // UpdatedAt is stamped in UTC after the mutation, so the saved time always reflects this
        // write.
        sheet.UpdatedAt = DateTime.UtcNow;
        await SaveSheetAsync(sheet, ct).ConfigureAwait(false);
        return sheet;
    }

    /// <summary>
    /// Optional access to the provider's sync store. Override to expose it.
    /// Default returns null.
    /// </summary>
    WorkflowDataSheetStore? SyncStore => null;
}
