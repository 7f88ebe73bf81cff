/*
 * Maps an MCP send request onto a workflow send request and hands it straight to the workflow send
 * service. A null CC list becomes empty, and the originating draft id is passed as the dedupe key.
 */
using Lanrera.Windows.WorkflowEngine.Executors;

namespace Lanrera.Windows.WorkflowEngine.Mcp;

/// <summary>
/// MCP 단일 발송 — <see cref="IWorkflowMailSendService"/> 로 즉시 발송.
/// </summary>
public sealed class McpMailSendService : IMcpMailSendService
{
    private readonly IWorkflowMailSendService _send;

    public McpMailSendService(IWorkflowMailSendService send)
    {
        _send = send;
    }

    public Task SendAsync(McpMailSendRequest request, CancellationToken ct = default)
    {
        // The returned task is the workflow service's own, so its failures and cancellation reach
        // the caller unchanged.
        return _send.SendAsync(
            new WorkflowMailSendRequest
            {
                From = request.From,
                To = request.To,
                Cc = request.Cc ?? Array.Empty<string>(),
                Subject = request.Subject,
                HtmlBody = request.HtmlBody,
                PlainBody = request.PlainBody,
                InReplyTo = request.InReplyToRfc,
                References = References(request),
                DedupeKey = request.OriginDraftId,
            },
            ct);
    }

    /// <summary>스레딩 헤더 — <c>references</c> 가 있으면(빈 항목 제거) 그대로, 없으면 <c>inReplyTo</c> 가 있을 때만 그 한 개.</summary>
    internal static IReadOnlyList<string>? References(McpMailSendRequest request)
    {
        // With references ["", " "] and InReplyToRfc "<m1>", nothing non-empty remains, so the
        // result is ["<m1>"].
        var nonEmpty = request.References?.Where(r => !string.IsNullOrWhiteSpace(r)).ToList();
        if (nonEmpty is { Count: > 0 })
            return nonEmpty;
        if (!string.IsNullOrEmpty(request.InReplyToRfc))
            return [request.InReplyToRfc!];
        return null;
    }
}
