/*
 * Outcome of a mailbox login change: changed, shared mailbox, or failed.
 */
namespace Lanrera.Windows.Manager;

public enum MailboxLoginChange
{
    Changed,
    SharedMailbox,
    Failed,
}
