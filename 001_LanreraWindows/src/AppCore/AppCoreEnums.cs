/*
 * Enums for network actions and the outcome of an outbox quit prompt.
 */
namespace Lanrera.Windows.AppCore;

public enum NetworkAction
{
    SendEmail,
    SendReply,
    RequestAI,
    SyncImap,
    CheckUpdate,
}

public enum OutboxQuitDecision
{
    NoInFlight,
    QuitConfirmed,
    CancelClose,
}
