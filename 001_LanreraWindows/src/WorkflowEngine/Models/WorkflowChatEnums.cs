/*
 * Enums for chat message roles, message feedback and chat modes.
 */
namespace Lanrera.Windows.WorkflowEngine.Models;

public enum ChatRole
{
    User,
    Assistant,
    ToolResult,
}

public enum MessageFeedback
{
    Like,
    Dislike,
}

public enum WorkflowChatMode
{
    Agent,
    Ask,
}
