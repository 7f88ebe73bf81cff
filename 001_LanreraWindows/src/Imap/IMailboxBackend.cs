/*
 * Backend contract for mailbox operations on one account: read and flag changes, adding labels,
 * permanent deletion, and moving items to or restoring them from trash, spam and archive.
 * Single-item calls return a MailboxOpResult. Bulk moves and deletes take MailDeletionDescriptor
 * lists and return an int. PermanentlyDeleteAsync takes a SourceFolder, while the trash and spam
 * moves take a source folder role string. Restores and archive moves take no source argument.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Lanrera.Windows.Imap;

public interface IMailboxBackend
{
    Task<MailboxOpResult> SetReadAsync(MailboxItemRef item, bool isRead, string account, CancellationToken ct = default);

    Task<MailboxOpResult> SetFlaggedAsync(MailboxItemRef item, bool flagged, string account, CancellationToken ct = default);

    Task<int> PermanentlyDeleteAsync(IList<EmailOperationsManager.MailDeletionDescriptor> items, EmailOperationsManager.SourceFolder source, string account, CancellationToken ct = default);

    Task<int> MoveToTrashAsync(IList<EmailOperationsManager.MailDeletionDescriptor> items, string sourceFolderRole, string account, CancellationToken ct = default);

    Task<int> MoveToSpamAsync(IList<EmailOperationsManager.MailDeletionDescriptor> items, string sourceFolderRole, string account, CancellationToken ct = default);

    Task<int> RestoreFromTrashAsync(IList<EmailOperationsManager.MailDeletionDescriptor> items, string account, CancellationToken ct = default);

    Task<int> RestoreFromSpamAsync(IList<EmailOperationsManager.MailDeletionDescriptor> items, string account, CancellationToken ct = default);

    Task<int> MoveToArchiveAsync(IList<EmailOperationsManager.MailDeletionDescriptor> items, string account, CancellationToken ct = default);

    Task<int> RestoreFromArchiveAsync(IList<EmailOperationsManager.MailDeletionDescriptor> items, string account, CancellationToken ct = default);

    Task<MailboxOpResult> AddLabelsAsync(MailboxItemRef item, IReadOnlyList<string> labels, IReadOnlyList<string> labelsAfter, string account, CancellationToken ct = default);

    /// <summary>
    /// Returns a list of item references and not a MailboxOpResult, unlike the single-item
    /// SetReadAsync.
    /// </summary>
    Task<IReadOnlyList<MailboxItemRef>> SetReadManyAsync(IReadOnlyList<MailboxItemRef> items, bool isRead, string account, CancellationToken ct = default);

    /// <summary>
    /// One label name and one add-or-remove flag apply to every change in the batch.
    /// </summary>
    Task<MailboxLabelBatchResult> SetLabelManyAsync(IReadOnlyList<MailboxLabelChange> changes, string label, bool add, string account, CancellationToken ct = default);
}
