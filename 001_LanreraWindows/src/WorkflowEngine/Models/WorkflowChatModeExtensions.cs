/*
 * Maps a chat mode to its backend string and display label; Ask gives "ask", and every other mode
 * falls to "agent".
 */
namespace Lanrera.Windows.WorkflowEngine.Models;

public static class WorkflowChatModeExtensions
{
    /// <summary>백엔드 형식.</summary>
    public static string ServerValue(this WorkflowChatMode mode) => mode switch
    {
        WorkflowChatMode.Ask => "ask",
        _ => "agent",
    };

    public static string DisplayName(this WorkflowChatMode mode) => mode switch
    {
        WorkflowChatMode.Ask => "질문",
        _ => "에이전트",
    };
}
