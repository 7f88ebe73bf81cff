/*
 * A chat thread holding its messages, an optional workflow id, an archive flag, an owner account
 * key and two raw byte blobs for LLM history and tool memory. Id and CreatedAt are fixed at
 * creation; UpdatedAt starts in UTC and changes only when a caller assigns it.
 */
namespace Lanrera.Windows.WorkflowEngine.Models;

public sealed class WorkflowConversation
{
    public string Id { get; init; } = Guid.NewGuid().ToString();
    public string Title { get; set; }
    public List<WorkflowChatMessage> Messages { get; set; } = new();
    public string? WorkflowId { get; set; }
    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    public bool IsArchived { get; set; }

    public byte[]? LlmHistoryData { get; set; }

    public byte[]? ToolMemoryData { get; set; }

    public string? OwnerAccountKey { get; set; }

    public WorkflowConversation(string title, string? workflowId = null)
    {
        Title = title;
        WorkflowId = workflowId;
    }
}
