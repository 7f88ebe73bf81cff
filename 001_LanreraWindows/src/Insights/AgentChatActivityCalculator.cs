/*
 * Builds the agent chat activity insight for one account and period. It opens a store context,
 * runs a series of count and total queries through InsightEventRecorder over the period's start
 * and end, and encodes the combined AgentChatActivityData as JSON. Every query shares the one
 * context, which is disposed when ComputeAsync finishes.
 */
using System.Linq;
using Serilog;
using System.Threading;
using System.Threading.Tasks;
using Lanrera.Windows.Core;
using Lanrera.Windows.Models.Insights;

namespace Lanrera.Windows.Insights;

// Lanrera Agent 채팅 활동 db 집계.
//
// 이벤트 유형: agent_chat_session, agent_chat_length, agent_resource_created,
//  agent_conversation_lifecycle, mcp_tool_call.
public sealed class AgentChatActivityCalculator
{
    /// <summary>
    /// Gives the account-specific store on each computation; no other state is kept between calls.
    /// </summary>
    private readonly PersistenceController _persistence;

    public AgentChatActivityCalculator(PersistenceController persistence)
    {
        _persistence = persistence;
    }

    public async Task<string?> ComputeAsync(string? primaryAccount, InsightPeriod period, CancellationToken ct)
    {
        // The same context serves every query below and is disposed when the method returns.
        await using var ctx = _persistence.OpenStoreFor(primaryAccount).Create();

        // Only session_start events are counted, so this is the number of sessions begun in the
        // period.
        var sessionCount = await InsightEventRecorder.TotalCountAsync(ctx, "agent_chat_session", "session_start", period.Start, period.End, ct);

        var sessionComplete = (await InsightEventRecorder.CountsBySubTypeAsync(ctx, "agent_chat_session", period.Start, period.End, ct))
            .FirstOrDefault(s => s.SubType == "session_complete");
        // Integer average of the summed values per event, truncated; for example, a total of 9001
        // over 4 events gives 2250. The Count check avoids dividing by zero.
        var avgDurationMs = sessionComplete.Count > 0 ? (int)(sessionComplete.TotalNum / sessionComplete.Count) : 0;

        var perSession = (await InsightEventRecorder.CountsBySubTypeAsync(ctx, "agent_chat_length", period.Start, period.End, ct))
            .FirstOrDefault(s => s.SubType == "per_session");
        // Same averaging as the duration: the total of per_session values divided by their count,
        // or 0 when there are none.
        var avgMessageCount = perSession.Count > 0 ? (int)(perSession.TotalNum / perSession.Count) : 0;

        var workflowsCreated = await InsightEventRecorder.TotalCountAsync(ctx, "agent_resource_created", "workflow", period.Start, period.End, ct);
        var archivedCount = await InsightEventRecorder.TotalCountAsync(ctx, "agent_conversation_lifecycle", "archived", period.Start, period.End, ct);

        // 채팅 라이프사이클 (생성 = agent_conversation_lifecycle 'created', 삭제 = 'deleted').
        var chatsCreated = await InsightEventRecorder.TotalCountAsync(ctx, "agent_conversation_lifecycle", "created", period.Start, period.End, ct);
        var chatsDeleted = await InsightEventRecorder.TotalCountAsync(ctx, "agent_conversation_lifecycle", "deleted", period.Start, period.End, ct);

        // MCP 도구 사용 — event_type='mcp_tool_call', sub_type = 도구 이름. 상위 5개.
        var topTools = (await InsightEventRecorder.CountsBySubTypeAsync(ctx, "mcp_tool_call", period.Start, period.End, ct))
            .Take(5)
            .Select(t => new AgentChatActivityData.ToolUsage { Name = t.SubType, Count = t.Count })
            .ToList();

        // 채팅당 평균 세션 수 (세션 개수 ÷ 생성된 채팅 개수).
        double? avgSessionsPerChat = chatsCreated > 0 ? (double)sessionCount / chatsCreated : null;

        // EnabledWorkflows is always null here. AvgSessionsPerChat stays null when no chats were
        // created; for example, 6 sessions over 4 chats gives 1.5.
        return InsightJson.Encode(new AgentChatActivityData
        {
            SessionCount = sessionCount,
            AvgDurationMs = avgDurationMs,
            AvgMessageCount = avgMessageCount,
            WorkflowsCreated = workflowsCreated,
            ArchivedCount = archivedCount,
            TopTools = topTools,
            EnabledWorkflows = null,
            ChatsCreated = chatsCreated,
            ChatsDeleted = chatsDeleted,
            AvgSessionsPerChat = avgSessionsPerChat,
        });
    }
}
