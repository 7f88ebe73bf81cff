/*
 * Models one chat turn and what it may carry: each WorkflowChatMessage has a role and timestamp
 * fixed at creation, settable content, and optional tool call displays, MCP error text,
 * conversation references, an ask-user result, user feedback and a run diagnosis.
 * ConversationReference groups snippets from another conversation under its id, title and date.
 * Both types get a fresh GUID string as Id unless an initializer sets one.
 */
using Lanrera.Windows.WorkflowEngine.Mcp;

namespace Lanrera.Windows.WorkflowEngine.Models;

public sealed record ConversationReference(
    string ConversationId,
    string ConversationTitle,
    DateTime Date,
    IReadOnlyList<ConversationSnippet> Snippets)
{
    public string Id { get; init; } = Guid.NewGuid().ToString();
}

public sealed class WorkflowChatMessage
{
    public ChatRole Role { get; init; }
    public string Content { get; set; }

    public List<McpToolCallDisplay>? ToolCalls { get; set; }
    public string? McpError { get; set; }
    public bool? IsToolProgress { get; set; }
    public bool? IsThinking { get; set; }
    public List<ConversationReference>? ConversationReferences { get; set; }
    public AskUserCompletedInfo? AskUserResult { get; set; }



    public MessageFeedback? UserFeedback { get; set; }

    /// <summary>인사 메시지인지 여부.</summary>
    public bool? IsGreeting { get; set; }

    /// <summary>에이전트(LLM) 실행 진단 카드.</summary>
    public AgentRunDiagnosis? Diagnosis { get; set; }

    /// <summary>사용된 LLM 모델명.</summary>
    public string? AgentModel { get; set; }

    public string Id { get; init; } = Guid.NewGuid().ToString();
    /// <summary>
    /// Taken with DateTime.UtcNow, so any local-time display must convert it.
    /// </summary>
    public DateTime Timestamp { get; init; } = DateTime.UtcNow;

    public WorkflowChatMessage(ChatRole role, string content)
    {
        Role = role;
        Content = content;
    }
}
