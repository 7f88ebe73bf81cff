/*
 * Builds workflow mail snapshots for a list of email ids by querying every account's local store.
 * Each account gets its own short-lived database context, and matching emails are loaded together
 * with their body and attachments, then converted by ToSnapshot. Results are merged by id and
 * returned in the caller's id order, with repeats and unknown ids dropped.
 */
using Microsoft.EntityFrameworkCore;
using Lanrera.Windows.Core;
using Lanrera.Windows.Data;
using Lanrera.Windows.Imap;
using Lanrera.Windows.Insights;
using Lanrera.Windows.Models;
using Lanrera.Windows.ViewModels;

namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// 워크플로우 엔진에 넘길 메일 스냅샷을 계정별 로컬 저장소에서 모아 만든다.
/// </summary>
public sealed class WorkflowSnapshotResolver
{
    private readonly PersistenceController _persistence;
    private readonly Func<IReadOnlyList<string>> _accounts;

    public WorkflowSnapshotResolver(
        PersistenceController persistence,
        Func<IReadOnlyList<string>> accounts)
    {
        _persistence = persistence;
        _accounts = accounts;
    }

    public async Task<IReadOnlyList<EmailEntitySnapshot>> FetchSnapshotsAsync(
        IReadOnlyList<string> emailIds,
        CancellationToken ct = default)
    {
        // An empty id list returns immediately without opening any store.
        if (emailIds.Count == 0)
        {
            return Array.Empty<EmailEntitySnapshot>();
        }

        // Id matching is case-sensitive (Ordinal), unlike the case-insensitive account
        // deduplication below.
        HashSet<string> idSet = emailIds.ToHashSet(StringComparer.Ordinal);
        // The account list is read once per call.
        IReadOnlyList<string> accounts = _accounts();
        if (accounts.Count == 0)
        {
            return Array.Empty<EmailEntitySnapshot>();
        }

        // 같은 id가 여러 계정에 있으면 먼저 찾은 항목을 유지한다.
        Dictionary<string, EmailEntitySnapshot> byId = new(StringComparer.Ordinal);

        foreach (string account in accounts.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (string.IsNullOrWhiteSpace(account))
            {
                continue;
            }

            try
            {
                // A new context is created per account and disposed when this iteration ends, so
                // no tracked state crosses accounts.
                await using EmailDbContext dbCtx = _persistence.OpenStoreFor(account).Create();

                // Body and its Attachments are included because ToSnapshot reads both.
                // AsNoTracking suits the read-only use.
                List<EmailEntity> entities = await dbCtx.Emails
                    .AsNoTracking()
                    .Include(e => e.Body)
                        .ThenInclude(b => b!.Attachments)
                    .Where(e => idSet.Contains(e.Id))
                    .ToListAsync(ct);

                foreach (EmailEntity? entity in entities)
                {
                    // Rows with a null Id are skipped, since they cannot be keyed.
                    if (entity.Id is null || byId.ContainsKey(entity.Id))
                    {
                        continue;
                    }

                    byId[entity.Id] = ToSnapshot(entity);
                }
            }
            catch (Exception ex)
            {
                // One account's failure only drops that account's emails, so the result can be
                // partial.
                Serilog.Log.Warning(ex, "[WorkflowSnapshotResolver] 계정 스냅샷 조회 실패 ({Account})",
                    LogPrivacy.MaskEmails(account));
            }
        }

        List<EmailEntitySnapshot> ordered = new(byId.Count);
        HashSet<string> seen = new(StringComparer.Ordinal);
        // Walking the requested ids restores caller order. For example, ids [b, a, b] with both
        // found yield [b, a], and an id found in no account is left out.
        foreach (string id in emailIds)
        {
            if (seen.Add(id) && byId.TryGetValue(id, out EmailEntitySnapshot? snap))
            {
                ordered.Add(snap);
            }
        }

        return ordered;
    }

    /// <summary>
    /// 메일 엔티티를 워크플로우용 스냅샷으로 바꾼다.
    /// </summary>
    public static EmailEntitySnapshot ToSnapshot(EmailEntity entity)
    {
        EmailBodyEntity? body = entity.Body;
        EmailHeaderInfo? header = entity.HeaderInfo();

        // Inline parts and unnamed attachments are excluded. The list is null when there is no
        // body or no loaded attachment collection.
        List<string>? attachmentNames =
            body?.Attachments
                ?.Where(a => !a.IsInline && !string.IsNullOrEmpty(a.Filename))
                .Select(a => a.Filename!)
                .ToList();

        return new EmailEntitySnapshot
        {
            Id = entity.Id,
            AccountEmail = entity.AccountEmail,
            Email = entity.Email,
            Sender = entity.Sender,
            Subject = entity.Subject,
            Timestamp = entity.Timestamp,
            Inbox = null,
            InboxType = entity.InboxType,
            Action = entity.Action,
            AiSummary = entity.AiSummary,
            IsOutgoing = entity.IsOutgoing,
            FolderRole = entity.FolderRole,
            IsRead = entity.IsRead,
            IsFlagged = entity.IsFlagged,
            ToRecipients = entity.ToRecipients,
            CcRecipients = body?.CcRecipients,
            ThreadId = entity.ThreadID,
            Uid = entity.Uid,
            BodyPlainText = body?.ImapPlainBody,
            BodyHtml = body?.ImapHtmlBody,
            BodyMimeType = body?.MimeType,
            HasBodyRow = body is not null,
            HasAttachment = body?.HasAttachmentsHint ?? false,
            AttachmentCount = body?.AttachmentsCount ?? 0,
            AttachmentNames = attachmentNames,
            RfcMessageId = entity.RfcMessageID,
            InReplyToMessageId = string.IsNullOrEmpty(header?.InReplyTo)
                ? body?.InReplyToID
                : header!.InReplyTo,
            ReferencesMessageIds = header?.References is { Count: > 0 } refs
                ? refs.Where(r => !string.IsNullOrWhiteSpace(r)).ToList()
                : Array.Empty<string>(),
        };
    }
}
