/*
 * Adapts an IMcpConversationSource to IMcpConversationStore by wrapping its synchronous calls in
 * already-completed tasks. Search and recent lookups pass through SafeOrEmpty, so a source that
 * throws or returns null yields an empty array instead of a faulted task. The active conversation
 * id is read straight from the source, and sources that do not override that property give null.
 */
namespace Lanrera.Windows.WorkflowEngine.Mcp;


using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

/// <summary>대화 목록 소스 — McpConversationStore 가 IMcpConversationStore 로 브릿지한다.</summary>
public interface IMcpConversationSource
{
    IReadOnlyList<McpConversationRef> Search(string query, string excludingId, int limit);
    IReadOnlyList<McpConversationRef> Recent(string excludingId, int limit);

    // 활성 대화 id — 미구현 소스는 null.
    string ActiveConversationId => null;
}

public sealed class McpConversationStore : IMcpConversationStore
{
    private readonly IMcpConversationSource _source;

    public McpConversationStore(IMcpConversationSource source) { _source = source; }

    public Task<IReadOnlyList<McpConversationRef>> SearchConversationsAsync(
        string query, string excludingId, int limit, CancellationToken ct = default)
        => Task.FromResult(SafeOrEmpty(() => _source.Search(query, excludingId, limit)));

    public Task<IReadOnlyList<McpConversationRef>> RecentConversationsAsync(
        string excludingId, int limit, CancellationToken ct = default)
        => Task.FromResult(SafeOrEmpty(() => _source.Recent(excludingId, limit)));

    /// <summary>
    /// This read has no guard, so an exception from the source is thrown directly from this call
    /// instead of being carried by the returned task.
    /// </summary>
    public Task<string> ActiveConversationIdAsync(CancellationToken ct = default)
        => Task.FromResult(_source.ActiveConversationId);

    // 소스가 던지면 Task 가 Faulted 되지 않게 빈 목록으로 접는다.
    private static IReadOnlyList<McpConversationRef> SafeOrEmpty(
        Func<IReadOnlyList<McpConversationRef>> f)
    {
        try { return f() ?? Array.Empty<McpConversationRef>(); }
        catch { return Array.Empty<McpConversationRef>(); }
    }
}
