/*
 * Runs a mailbox search through McpMailDataSource for a sender and a date window, and maps each
 * hit to a WorkflowMailSnapshot for workflow nodes.
 */
using System;
using System.Linq;
using Lanrera.Windows.WorkflowEngine.Executors;
using Lanrera.Windows.WorkflowEngine.Mcp;

namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// <see cref="McpMailDataSource.SearchAsync"/> (편지함 검색) 결과를 워크플로우 노드 전용 메일 스냅샷으로
/// 변환하는 어댑터.
/// </summary>
public sealed class WorkflowMailQuerySourceAdapter : IWorkflowMailQuerySource
{
    private readonly McpMailDataSource _data;

    public WorkflowMailQuerySourceAdapter(McpMailDataSource data)
    {
        _data = data;
    }

    public async System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<WorkflowMailSnapshot>> QueryMailsAsync(
        string sender, DateTime dateFrom, DateTime dateTo, int limit,
        System.Threading.CancellationToken ct = default)
    {
        // A blank sender becomes null and other senders are trimmed; the limit is clamped, so 0 or
        // -5 becomes 1.
        var query = new McpEmailSearchQuery
        {
            Sender = string.IsNullOrWhiteSpace(sender) ? null : sender.Trim(),
            DateFrom = dateFrom,
            DateTo = dateTo,
            Limit = Math.Max(1, limit)
        };
        var entries = await _data.SearchAsync(query, true, ct).ConfigureAwait(false);
        // Entries without a body yield null plain text and a false attachment hint.
        return entries.Select(e => new WorkflowMailSnapshot(
                e.Subject, e.Email, e.Body?.ImapPlainBody, e.Timestamp,
                e.IsOutgoing, e.Id, e.RfcMessageID, e.Body?.HasAttachmentsHint ?? false,
                e.IsRead, e.IsFlagged))
            .ToList();
    }
}
