namespace Lanrera.Windows.WorkflowEngine.Mcp;

/// <summary>The conversation store the composer/agent tools talk through — one coarse method
/// per query.</summary>
public interface IMcpConversationStore
{
    /// <summary>Every conversation whose transcript contains <paramref name="query"/>,
    /// capped at <paramref name="limit"/>, excluding <paramref name="excludingId"/> (the
    /// caller's own conversation, so a conversation never "finds" itself).</summary>
    Task<IReadOnlyList<McpConversationRef>> SearchConversationsAsync(
        string query, string? excludingId, int limit, CancellationToken ct = default);

    /// <summary>The <paramref name="limit"/> most recently modified conversations, excluding
    /// <paramref name="excludingId"/>.</summary>
    Task<IReadOnlyList<McpConversationRef>> RecentConversationsAsync(
        string? excludingId, int limit, CancellationToken ct = default);

    /// <summary>The persisted active-conversation pointer of the store. <c>null</c> when the
    /// backend keeps no independent pointer (the default).</summary>
    Task<string?> ActiveConversationIdAsync(
        CancellationToken ct = default) => Task.FromResult<string?>(null);
}
