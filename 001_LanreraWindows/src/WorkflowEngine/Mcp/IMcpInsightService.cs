using Lanrera.Windows.Models.Insights;

namespace Lanrera.Windows.WorkflowEngine.Mcp;

/// <summary>
/// The insight service the dispatcher's insight tools drive: mailbox
/// analytics documents and their per-view data.
/// </summary>
public interface IMcpInsightService
{
    /// <summary>Creates an insight document for the given period, accounts,
    /// title and sections.</summary>
    Task<McpToolResult> CreateInsightAsync(
        string period,
        IReadOnlyList<string> accounts,
        string title,
        IReadOnlyList<string> sections,
        CancellationToken ct = default);

    /// <summary>The latest insight document for the given period.</summary>
    Task<McpToolResult> GetLatestInsightAsync(
        string period,
        CancellationToken ct = default);

    /// <summary>The store's stamp for the LATEST document, so callers can
    /// rebuild only on a real change.</summary>
    Task<McpInsightMeta?> FetchLatestInsightMetaAsync(CancellationToken ct = default);

    /// <summary>Renders one AI comment into the document.</summary>
    Task<McpToolResult?> RenderInsightHtmlAsync(
        string aiComment,
        CancellationToken ct = default);

    /// <summary>The summary view's data.</summary>
    Task<McpToolResult?> GetInsightSummaryAsync(
        CancellationToken ct = default);

    /// <summary>The per-account view's data.</summary>
    Task<McpToolResult?> GetInsightByAccountAsync(
        CancellationToken ct = default);

    /// <summary>The per-inbox view's data.</summary>
    Task<McpToolResult?> GetInsightByInboxAsync(
        CancellationToken ct = default);

    /// <summary>The per-hour view's data.</summary>
    Task<McpToolResult?> GetInsightByHourAsync(
        CancellationToken ct = default);

    /// <summary>Directs every LATEST read at <paramref name="storeAccount"/>
    /// (null = the default); no-op when the backend cannot switch.</summary>
    void UseDocument(string? storeAccount, InsightDocument? document)
    {
        // Default no-op: test doubles and backends without a switchable read.
    }
}
