/*
 * Four kinds of email action: reply, remind, share, approval.
 */
namespace Lanrera.Windows.AiProposal.Models;

public enum EmailActionType
{
    Reply,
    Remind,
    Share,
    Approval,
}
