/*
 * Carries out workflow mailbox commands on a mail given by its flat id, which the injected locate
 * function turns into a MailLocator. ApplyAsync sends archive and unarchive to the archive
 * service. Read, flag, trash and spam go to the backend resolved for the mail's account.
 * AddLabelsAsync matches requested label names against the account's labels, saves the merged set
 * locally, then pushes it to the server. A mail that cannot be located makes ApplyAsync throw, but
 * AddLabelsAsync just reports every label as skipped.
 */
using Lanrera.Windows.Imap;
using Lanrera.Windows.Repositories;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.WorkflowEngine.Config;
using Lanrera.Windows.WorkflowEngine.Executors;
using Serilog;

namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// The workflow engine's mailbox commands (mail edit and classify nodes) over the product's mail
/// backends: the mail is located by its flat id, then read/flag/trash/spam go to the account's
/// backend, archive through the archive service, and labels into the local store and the server.
/// </summary>
public sealed class WorkflowMailboxCommandsAdapter : IWorkflowMailboxCommands
{
    /// <summary>Where a mail lives: its account, folder role, UID and Message-ID.</summary>
    public sealed record MailLocator(
        string AccountEmail,
        string FolderRole,
        uint Uid,
        string? RfcMessageId,
        bool IsOutgoing,
        bool IsArchived);

    private readonly MailBackendResolver _backends;
    private readonly IWorkflowMailEndpointResolver _endpoints;
    /// <summary>
    /// Returns null when no linked account's store holds the mail id.
    /// </summary>
    private readonly Func<string, Task<MailLocator?>> _locate;
    private readonly WorkflowMailLabelResolver _labels;
    private readonly MailArchiveService _archive;
    private readonly IEmailRepository _emails;

    public WorkflowMailboxCommandsAdapter(
        MailBackendResolver backends,
        IWorkflowMailEndpointResolver endpoints,
        Func<string, Task<MailLocator?>> locate,
        WorkflowMailLabelResolver labels,
        MailArchiveService archive,
        IEmailRepository emails)
    {
        _backends = backends;
        _endpoints = endpoints;
        _locate = locate;
        _labels = labels;
        _archive = archive;
        _emails = emails;
    }

    public async Task ApplyAsync(string emailId, MailEditActionType action, CancellationToken ct = default)
    {
        // Locating comes first; every action needs the account, UID and folder role from the
        // locator.
        var loc = await _locate(emailId).ConfigureAwait(false)
                  ?? throw new InvalidOperationException("mail_not_found: the mail is not in any linked account's store");
        // Archive and unarchive return here, so no mail backend is resolved for them.
        if (action is MailEditActionType.Archive or MailEditActionType.Unarchive)
        {
            // A mail with no Message-ID is passed to the archive service with an empty string.
            var target = new MailArchiveTarget(loc.AccountEmail, emailId, loc.Uid, loc.RfcMessageId ?? string.Empty,
                loc.FolderRole, loc.IsOutgoing, loc.IsArchived);
            if (action == MailEditActionType.Archive) await _archive.ArchiveAsync(target, ct, "workflow").ConfigureAwait(false);
            else await _archive.UnarchiveAsync(target, ct).ConfigureAwait(false);
            return;
        }

        var backend = await _backends.BackendForAsync(loc.AccountEmail, ct).ConfigureAwait(false);
        var item = new MailboxItemRef(emailId, loc.Uid, loc.FolderRole, loc.RfcMessageId);
        // The trash and spam calls take a batch, so the single mail is wrapped in a list of one
        // descriptor.
        var batch = new List<EmailOperationsManager.MailDeletionDescriptor>
        {
            new(loc.Uid, emailId, loc.RfcMessageId, loc.FolderRole, loc.IsOutgoing),
        };
        // An action with no case below makes no backend call and only reaches the debug log.
        switch (action)
        {
            case MailEditActionType.MarkRead:
                // Read and flag results go through Check, so a non-success result becomes an
                // exception for the caller.
                Check(await backend.SetReadAsync(item, true, loc.AccountEmail, ct).ConfigureAwait(false), action);
                break;
            case MailEditActionType.MarkUnread:
                Check(await backend.SetReadAsync(item, false, loc.AccountEmail, ct).ConfigureAwait(false), action);
                break;
            case MailEditActionType.MarkImportant:
                Check(await backend.SetFlaggedAsync(item, true, loc.AccountEmail, ct).ConfigureAwait(false), action);
                break;
            case MailEditActionType.MoveToTrash:
                // The current folder role is passed as the source of the move.
                await backend.MoveToTrashAsync(batch, loc.FolderRole, loc.AccountEmail, ct).ConfigureAwait(false);
                break;
            case MailEditActionType.MarkSpam:
                await backend.MoveToSpamAsync(batch, loc.FolderRole, loc.AccountEmail, ct).ConfigureAwait(false);
                break;
        }
        Log.Debug("[WorkflowMailbox] {Action} 적용 — {Mail}", action, LogPrivacy.MailTag(emailId));
    }

    /// <summary>
    /// Adds the labels the account knows (matched by name) to the mail, locally and on the server.
    /// Labels the account does not know are skipped.
    /// </summary>
    public async Task<WorkflowLabelApplyResult> AddLabelsAsync(string emailId, IReadOnlyList<string> labels, CancellationToken ct = default)
    {
        var loc = await _locate(emailId).ConfigureAwait(false);
        // An unlocated mail, or an empty label list, writes nothing; the requested labels are all
        // returned as skipped.
        if (loc is null || labels.Count == 0) return new WorkflowLabelApplyResult(Array.Empty<string>(), labels.ToList());
        var matched = await _labels.MatchAsync(loc.AccountEmail, labels, ct).ConfigureAwait(false);
        // Applied holds the account's own label names, with case-insensitive duplicates removed.
        // For example, if matched maps both "urgent" and "Urgent" to "Urgent", applied is
        // ["Urgent"].
        var applied = labels.Where(matched.ContainsKey).Select(l => matched[l]).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var skipped = labels.Where(l => !matched.ContainsKey(l)).ToList();
        // When nothing matched, neither the local store nor the server is touched.
        if (applied.Count == 0) return new WorkflowLabelApplyResult(applied, skipped);

        var current = await _labels.CurrentLabelsAsync(loc.AccountEmail, emailId, ct).ConfigureAwait(false);
        // Existing labels keep their order and the new ones follow, with case-insensitive
        // duplicates dropped.
        var after = current.Concat(applied).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // The local save happens before the server call, so a server failure still leaves the
        // labels applied locally.
        await _labels.SaveLabelsAsync(loc.AccountEmail, emailId, after, ct, "workflow").ConfigureAwait(false);
        var backend = await _backends.BackendForAsync(loc.AccountEmail, ct).ConfigureAwait(false);
        var item = new MailboxItemRef(emailId, loc.Uid, loc.FolderRole, loc.RfcMessageId);
        var result = await backend.AddLabelsAsync(item, applied, after, loc.AccountEmail, ct).ConfigureAwait(false);
        // A server failure is only logged; the result still lists the labels as applied.
        if (result.Kind != MailboxOpKind.Success)
            Log.Warning("[WorkflowMailbox] 서버 라벨 반영 실패 — 로컬만 반영 kind={Kind}", result.Kind);
        return new WorkflowLabelApplyResult(applied, skipped);
    }

    /// <summary>
    /// The thrown message carries the action, the result kind and the reason.
    /// </summary>
    private static void Check(MailboxOpResult result, MailEditActionType action)
    {
        if (result.Kind != MailboxOpKind.Success)
            throw new InvalidOperationException($"mailbox_{action}_failed: {result.Kind} {result.Reason}");
    }
}
