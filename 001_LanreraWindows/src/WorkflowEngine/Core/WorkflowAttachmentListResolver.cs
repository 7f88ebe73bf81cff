/*
 * Looks up an email by id in each configured account's repository and turns its attachment rows
 * into attachment references for the workflow attachment source. Accounts are tried in order.
 * Repository failures and misses move on to the next account. The first account that returns the
 * email decides the result, even when that result is an empty list.
 */
using Lanrera.Windows.Models;
using Lanrera.Windows.Repositories;
using Lanrera.Windows.ViewModels;

namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// 메일 id로 첨부 목록(이름·계정·폴더·UID·PartID)을 찾아 워크플로우 첨부 소스에 넘긴다.
/// </summary>
public sealed class WorkflowAttachmentListResolver
{
    private readonly IEmailRepository _emails;
    /// <summary>
    /// This is called again on every lookup, so each call sees the account list as it is at that
    /// moment.
    /// </summary>
    private readonly Func<IReadOnlyList<string>> _accounts;

    public WorkflowAttachmentListResolver(
        IEmailRepository emails,
        Func<IReadOnlyList<string>> accounts)
    {
        _emails = emails;
        _accounts = accounts;
    }

    public async Task<IReadOnlyList<WorkflowAttachmentSourceAdapter.AttachmentRef>> ListAttachmentsAsync(
        string emailId,
        CancellationToken ct = default)
    {
        // A null or empty id returns an empty list without touching the repository.
        if (string.IsNullOrEmpty(emailId))
        {
            return Array.Empty<WorkflowAttachmentSourceAdapter.AttachmentRef>();
        }

        foreach (string account in _accounts().Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (string.IsNullOrWhiteSpace(account))
            {
                continue;
            }

            EmailEntity? entity;
            try
            {
                entity = await _emails.GetByIdAsync(account, emailId, ct);
            }
            catch (Exception ex)
            {
                // A failing account is logged with the address masked and skipped rather than
                // aborting the whole lookup.
                Serilog.Log.Warning(ex, "[WorkflowAttachmentList] 첨부 조회 실패 ({Account})",
                    LogPrivacy.MaskEmails(account));
                continue;
            }

            if (entity is null)
            {
                continue;
            }

            ICollection<EmailAttachmentEntity>? rows = entity.Body?.Attachments;
            // The search stops at the first account holding the email, so other accounts are not
            // consulted even if this one has no attachment rows.
            if (rows is null || rows.Count == 0)
            {
                // 첨부 행이 없으면 빈 목록을 돌려준다.
                return Array.Empty<WorkflowAttachmentSourceAdapter.AttachmentRef>();
            }

            // An empty FolderRole is treated as "inbox".
            string folder = string.IsNullOrEmpty(entity.FolderRole) ? "inbox" : entity.FolderRole;
            // The owner falls back to the queried account when the entity carries no AccountEmail.
            string owner = entity.AccountEmail ?? account;

            List<WorkflowAttachmentSourceAdapter.AttachmentRef> refs = new();
            var noPartIdCount = 0;
            foreach (EmailAttachmentEntity a in rows)
            {
                // Attachments without a PartID are still listed, with an empty PartID, and counted
                // for the log below.
                var hasPartId = !string.IsNullOrWhiteSpace(a.PartID);
                if (!hasPartId)
                {
                    noPartIdCount++;
                }
                refs.Add(new WorkflowAttachmentSourceAdapter.AttachmentRef(
                    a.Id,
                    a.Filename ?? a.Id.ToString("N"),
                    owner,
                    folder,
                    entity.Uid,
                    hasPartId ? a.PartID! : string.Empty,
                    a.IsInline));
            }

            // This logs the share of attachments missing a PartID, e.g. 2/5, with the mail id
            // tagged instead of shown.
            if (noPartIdCount > 0)
            {
                Serilog.Log.Debug("[WorkflowAttachmentList] PartID 없는 첨부 {NoPartId}/{Total} — 캐시 · 지연 복구(BODYSTRUCTURE)로 넘김 mail={MailTag}",
                    noPartIdCount, rows.Count, LogPrivacy.MailTag(emailId));
            }
            return refs;
        }

        // Reached only when no account returned the email.
        return Array.Empty<WorkflowAttachmentSourceAdapter.AttachmentRef>();
    }
}
