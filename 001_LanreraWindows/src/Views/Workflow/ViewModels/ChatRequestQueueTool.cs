/*
 * Checks a conversation id against the active one and the queued ones to decide whether a
 * submission repeats pending work and whether a conversation's view should show a loading state.
 */
namespace Lanrera.Windows.Views.Workflow.ViewModels;

public static class ChatRequestQueueTool
{
    public static bool IsDuplicateSubmission(
        string? activeConversationId,
        IEnumerable<string> queuedConversationIds,
        string conversationId)
    {
        var isActive = activeConversationId == conversationId;
        var isQueued = queuedConversationIds.Any(id => id == conversationId);
        return isActive || isQueued;
    }

    public static bool ShouldShowLoading(
        string? currentConversationId,
        string? activeConversationId,
        IEnumerable<string> queuedConversationIds)
    {
        // A null current conversation never shows loading, even when the active id is also null.
        return currentConversationId is not null
               && (activeConversationId == currentConversationId ||
                   queuedConversationIds.Any(id => id == currentConversationId));
    }
}
