/*
 * Tracks which turn owns the stream: Claim stores a fresh token with the session and display
 * conversation ids, and Release clears all three only while that token still owns them, so a stale
 * turn can't clear a newer claim.
 */
namespace Lanrera.Windows.Views.Workflow.ViewModels;

public static class StreamOwnershipTokenTool
{
    public static Guid Claim(
        ref Guid? turnToken,
        ref string? sessionIdField,
        ref string? displayConvIdField,
        string sessionId,
        string displayConvId)
    {
        var token = Guid.NewGuid();
        turnToken = token;
        sessionIdField = sessionId;
        displayConvIdField = displayConvId;
        return token;
    }

    public static void Release(
        ref Guid? turnToken,
        ref string? sessionIdField,
        ref string? displayConvIdField,
        Guid token)
    {
        if (turnToken != token)
            return;
        turnToken = null;
        sessionIdField = null;
        displayConvIdField = null;
    }

    /// <summary>
    /// An unowned stream (null owner) may be touched by any token.
    /// </summary>
    public static bool MayTouchAnchor(Guid? owner, Guid token) =>
        owner == token || owner is null;
}
