/*
 * A thinking event is suppressed when it has no turn and a message is already streaming, or when
 * its turn is the streaming turn or already has a narration entry.
 */
namespace Lanrera.Windows.Views.Workflow.ViewModels;

public static class McpStreamEventDispatchTool
{
    public static bool ShouldSuppressThinking(
        string? turn,
        string? streamingTurnTag,
        IReadOnlyDictionary<string, (string MessageId, bool Sealed)> narrationsByTurn,
        string? streamingMessageId)
    {
        if (turn is not { } key)
            return streamingMessageId != null;

        if (streamingTurnTag == key)
            return true;
        if (narrationsByTurn.ContainsKey(key))
            return true;
        return false;
    }
}
