/*
 * Predicates that route streamed chat deltas by turn, using a map from each turn tag to its
 * narration message id and a sealed flag. Together they decide whether to drop a delta for a
 * sealed turn, whether the anchor message belongs to the streaming turn, whether that anchor is
 * unusable, when the previous turn must be sealed, and which unsealed narration a turn can rejoin.
 */
namespace Lanrera.Windows.Views.Workflow.ViewModels;

public static class ChatStreamTurnAssemblerTool
{
    public static bool ShouldDiscardDelta(
        string? turn,
        IReadOnlyDictionary<string, (string MessageId, bool Sealed)> narrationsByTurn)
    {
        // A null or unknown turn is never discarded; only a delta whose turn maps to a sealed
        // narration is dropped.
        if (turn is { } key &&
            narrationsByTurn.TryGetValue(key, out var entry))
            return entry.Sealed;

        return false;
    }

    public static bool IsReattachedAnchor(
        string? streamingTurnTag,
        IReadOnlyDictionary<string, (string MessageId, bool Sealed)> narrationsByTurn,
        string anchorMessageId)
    {
        if (streamingTurnTag is not { } tag)
            return false;
        return narrationsByTurn.TryGetValue(tag, out var entry) &&
               entry.MessageId == anchorMessageId;
    }

    public static bool IsAnchorInvalid(
        bool anchorExists,
        bool? anchorIsThinking,
        bool isReattached)
    {
        // A thinking anchor is invalid unless reattached, and an unknown thinking state (null)
        // counts as not thinking.
        return !anchorExists || (anchorIsThinking == true && !isReattached);
    }

    public static bool ShouldSealPreviousTurn(
        string? anchorMessageId,
        string? turn,
        string? streamingTurnTag)
    {
        // Seals only on a turn switch with an anchor present, e.g. tag "t1" with turn "t2" seals,
        // while turn "t1" does not.
        return anchorMessageId != null &&
               turn != null &&
               streamingTurnTag is { } tag &&
               tag != turn;
    }

    public static bool TryReattachTurn(
        string? anchorMessageId,
        string? turn,
        IReadOnlyDictionary<string, (string MessageId, bool Sealed)> narrationsByTurn,
        out string messageId)
    {
        messageId = "";
        // Reattaching applies only when no anchor exists; on every false path messageId stays
        // empty.
        if (anchorMessageId != null) return false;
        if (turn is not { } key) return false;
        if (!narrationsByTurn.TryGetValue(key, out var entry)) return false;
        if (entry.Sealed) return false;
        messageId = entry.MessageId;
        return true;
    }
}
