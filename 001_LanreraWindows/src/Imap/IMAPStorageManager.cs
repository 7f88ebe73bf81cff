using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using MailKit;
using MimeKit;
using Lanrera.Windows.Core;
using Lanrera.Windows.Data;
using Lanrera.Windows.Imap.Sync;
using Lanrera.Windows.Insights;
using Lanrera.Windows.Logger;
using Lanrera.Windows.Models;
using Lanrera.Windows.ViewModels;

namespace Lanrera.Windows.Imap;

public sealed class IMAPStorageManager
{
    /// <summary>폴더 종류 — schema v7 InboxType 분류.</summary>
    public enum SpecialFolderType
    {
        /// <summary>일반 폴더 — InboxType 은 IMAP 응답 기반.</summary>
        None,
        /// <summary>[Gmail]/Trash — InboxType = "Trash".</summary>
        Trash,
        /// <summary>[Gmail]/Spam — InboxType = "Spam".</summary>
        Spam,
        /// <summary>[Gmail]/Drafts — InboxType = "Draft".</summary>
        Draft,
    }

    /// <summary>정본 위치 역할 — 위치 원장(크로스-role rekey)·위치 병합 대상.</summary>
    private static readonly HashSet<string> LocationRoles = new(StringComparer.OrdinalIgnoreCase)
    {
        "inbox", "all_mail", "sent", "draft", "trash", "spam",
    };

    /// <summary>draft 행 판정 — FolderRole/InboxType 이 draft 이거나 IsDraft 플래그가 켜진 행.</summary>
    private static bool IsDraftRow(EmailEntity? row)
    {
        if (row == null) return false;
        // Comparing with ToLowerInvariant makes the "draft" role match in any case. Any one of the
        // three signals is enough.
        return row.FolderRole?.ToLowerInvariant() == "draft"
            || string.Equals(row.InboxType, "Draft", StringComparison.OrdinalIgnoreCase)
            || row.IsDraft;
    }

    /// <summary>self-delivered Gmail INBOX 중복 판정 — 다른 id 의 비-draft 낙관 행과 cid 가 겹치는 비-Gmail INBOX 사본.</summary>
    private static bool IsSelfDeliveredInboxCopy(IMessageSummary m, string folderRole,
        string id, EmailEntity? byDk)
    {
        if (byDk == null || string.Equals(byDk.Id, id, StringComparison.Ordinal)) return false;
        // Messages with a Gmail id, and folders other than inbox, are never treated as
        // self-delivered copies.
        if ((m.GMailMessageId ?? 0) != 0
            || !string.Equals(folderRole, "inbox", StringComparison.OrdinalIgnoreCase)) return false;
        // A draft optimistic row is still promoted normally. Only non-draft optimistic rows make
        // the inbox copy a separate row.
        return !IsDraftRow(byDk);
    }

    /// <summary>승격되는 옛 draft 행의 본문·본문파일(att:) 이관 — parser UID-patch 가 채운 HTML 손실 방지.
    /// EF 가 자식 BodyId 를 고아시키므로 oldRow 자식을 신규 rowId 로 재부착. (본문 이관 여부, 이관한 첨부 수) 반환.</summary>
    private static (bool Copied, int Attachments) InheritLocalBody(
        EmailDbContext ctx, string oldRowId, string newRowId,
        IReadOnlyDictionary<string, EmailBodyEntity> bodySource,
        IReadOnlyDictionary<string, List<EmailAttachmentEntity>> attachmentSource)
    {
        // Without a source body, nothing is copied, and attachments are skipped as well, even if
        // some exist for the old id.
        if (!bodySource.TryGetValue(oldRowId, out var oldBody)) return (false, 0);
        ctx.EmailBodies.Add(new EmailBodyEntity
        {
            Id = newRowId,
            Content = oldBody.Content,
            MimeType = oldBody.MimeType,
            AttachmentIDs = oldBody.AttachmentIDs,
            ImapPlainBody = oldBody.ImapPlainBody,
            ImapHtmlBody = oldBody.ImapHtmlBody,
            RawMessageData = oldBody.RawMessageData,
            HasAttachmentsHint = oldBody.HasAttachmentsHint,
            AttachmentsCount = oldBody.AttachmentsCount,
            HasBodyContent = oldBody.HasBodyContent,
            BodyFetchStatus = oldBody.BodyFetchStatus,
            Subject = oldBody.Subject,
            CcRecipients = oldBody.CcRecipients,
            BccRecipients = oldBody.BccRecipients,
            ReplyTo = oldBody.ReplyTo,
            InReplyToID = oldBody.InReplyToID,
        });
        var n = 0;
        if (attachmentSource.TryGetValue(oldRowId, out var atts))
        {
            foreach (var a in atts)
            {
                // Attachments are inserted as new rows pointing at the new body id. Their own keys
                // are not copied.
                ctx.EmailAttachments.Add(new EmailAttachmentEntity
                {
                    BodyId = newRowId,
                    Filename = a.Filename,
                    MimeType = a.MimeType,
                    ContentID = a.ContentID,
                    IsInline = a.IsInline,
                    Data = a.Data,
                    LocalPath = a.LocalPath,
                    PartID = a.PartID,
                    Size = a.Size,
                });
                n++;
            }
        }
        return (true, n);
    }

    /// <summary>옛 코드 좌표 행 판정 — `&lt;folderPath&gt;:&lt;uid&gt;` 형태이면서 그 경로가 현재 폴더가 아닌 행.</summary>
    internal static bool IsStaleCoordinateRow(string? rowId, string? folderPath)
    {
        if (string.IsNullOrEmpty(rowId)) return false;
        var colon = rowId.LastIndexOf(':');
        // The check needs a non-empty path before the last colon and at least one character after
        // it. For example, "INBOX:" and ":42" are rejected.
        if (colon <= 0 || colon == rowId.Length - 1) return false;
        for (var c = colon + 1; c < rowId.Length; c++)
        {
            // Every character after the last colon must be an ASCII digit. For example,
            // "Archive:4a" is not a coordinate id.
            if (!char.IsAsciiDigit(rowId[c])) return false;
        }
        // A missing folder path counts as "INBOX", the same default SyncRoleKey uses. For example,
        // "INBOX:42" is stale when folderPath is "Sent" and not stale when folderPath is null.
        var currentPath = string.IsNullOrEmpty(folderPath) ? "INBOX" : folderPath;
        return !string.Equals(rowId[..colon], currentPath, StringComparison.Ordinal);
    }

    /// <summary>앱이 이동한 메일 식별 — 옛 좌표 형태 + 그 경로의 동기화 역할이 알려져 있고 현재 folderRole 과 다름.</summary>
    internal static bool IsMovedCoordinateRow(string? rowId, string? folderPath,
        string? folderRole, Func<string, string?> syncRoleOfPath)
    {
        if (!IsStaleCoordinateRow(rowId, folderPath)) return false;
        // rowId is known to be non-null here and to contain a colon, because IsStaleCoordinateRow
        // passed.
        var oldRole = syncRoleOfPath(rowId![..rowId!.LastIndexOf(':')]);
        // A path whose role was never recorded gives null, and such rows are never treated as
        // moved.
        return !string.IsNullOrEmpty(oldRole)
            && !string.Equals(oldRole, folderRole, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>동기화 대상 폴더의 미처리 옛 코드 좌표 행 — (Message-ID RFC → 행) 맵 + 소유 본문/첨부/AI.
    /// 한 페이지의 고유 RFC 조회로 Take.
    /// 범위 = folderRole 이 정본 위치 역할일 때만.</summary>
    private async Task<StaleCoordinateRows> LoadStaleCoordinateRowsAsync(
        EmailDbContext ctx, List<IMessageSummary> batch,
        Dictionary<IMessageSummary, string> idByMessage,
        Dictionary<IMessageSummary, string> cidByMessage,
        Dictionary<string, EmailEntity> existingById, Dictionary<string, EmailEntity> existingByDedupe,
        string? folderPath, string? folderRole, string userEmail,
        Func<string, string?> syncRoleOfPath, CancellationToken ct)
    {
        // Rekeying only applies to canonical location roles. Any other role, or no role, returns
        // the shared empty set.
        if (string.IsNullOrEmpty(folderRole) || !LocationRoles.Contains(folderRole))
            return StaleCoordinateRows.Empty;
        var rfcKeys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var m in batch)
        {
            // Only messages without a Gmail id, without a row matched by id and without a cid
            // match are looked up by Message-ID.
            if ((m.GMailMessageId ?? 0) != 0) continue;     // Gmail 메시지는 대상 아님
            var byIdDirect = existingById.ContainsKey(idByMessage[m]);
            if (byIdDirect) continue;
            if (cidByMessage[m] is { Length: > 0 } c
                && existingByDedupe.ContainsKey("cid:" + c)) continue;
            var mid = m.Envelope?.MessageId;
            if (!string.IsNullOrEmpty(mid)) rfcKeys.Add(mid);
        }
        if (rfcKeys.Count == 0) return StaleCoordinateRows.Empty;

        var rfcList = rfcKeys.ToList();
        // The database filter uses account, role and Message-ID. The coordinate-shape check runs
        // in memory afterwards, because IsStaleCoordinateRow cannot be translated to SQL.
        var stale = (await ctx.Emails.Where(e =>
                e.AccountEmail == userEmail
                && e.FolderRole == folderRole
                && e.RfcMessageID != null && rfcList.Contains(e.RfcMessageID))
            .ToListAsync(ct))
            .Where(e => IsStaleCoordinateRow(e.Id, folderPath)).ToList();
        // 옛 경로의 동기화 역할이 알려져 있고 현재 역할과 다른 행만 이관 대상.
        var moved = stale
            .Where(e => IsMovedCoordinateRow(e.Id, folderPath, folderRole, syncRoleOfPath))
            .OrderBy(e => e.Id, StringComparer.Ordinal).ToList();
        if (moved.Count < stale.Count)
        {
            // Rows whose old path role is unknown are counted apart. The rest of the skipped rows
            // are stale copies in a folder with the same role.
            var skipped = stale.Count(e => syncRoleOfPath(
                e.Id[..e.Id.LastIndexOf(':')]) == null);     // 옛 경로 역할 모름 계수
            _log.Debug("Rekey 보류 — 같은 Message-ID 의 다른 폴더 행 {Skipped}건(같은 역할 폴더의 제 사본 {Same} · 옛 경로 역할 모름 {Unknown}) → 새 행 · role={Role}",
                stale.Count - moved.Count, stale.Count - moved.Count - skipped, skipped,
                LogPrivacy.FolderTag(folderRole!));
        }
        if (moved.Count == 0) return StaleCoordinateRows.Empty;

        // One queue per Message-ID lets several incoming messages with the same Message-ID each
        // claim a different stale row.
        var byMessageId = new Dictionary<string, Queue<EmailEntity>>(StringComparer.Ordinal);
        foreach (var e in moved)
        {
            if (!byMessageId.TryGetValue(e.RfcMessageID!, out var q))
                byMessageId[e.RfcMessageID!] = q = new Queue<EmailEntity>();
            q.Enqueue(e);
        }
        var staleIds = moved.Select(e => e.Id).ToList();
        // Only bodies with HasBodyContent are carried over. A stale row with an empty body gets no
        // body row under its new id.
        var bodies = await ctx.EmailBodies.AsNoTracking()
            .Where(b => staleIds.Contains(b.Id) && b.HasBodyContent)
            .ToDictionaryAsync(b => b.Id, ct);
        var atts = await ctx.EmailAttachments.AsNoTracking()
            .Where(a => a.BodyId != null && staleIds.Contains(a.BodyId!))
            .ToListAsync(ct);
        var attachments = atts.GroupBy(a => a.BodyId!)
            .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.Ordinal);
        var ai = await ctx.EmailAIData.AsNoTracking()
            .Where(a => a.EmailId != null && staleIds.Contains(a.EmailId!))
            .ToListAsync(ct);
        var aiData = ai.GroupBy(a => a.EmailId!)
            .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.Ordinal);
        return new StaleCoordinateRows(byMessageId, bodies, attachments, aiData);
    }

    /// <summary>옛 좌표 행 → 새 좌표 행 이관. 새 행이 해석된 role/폴더 속성으로 갱신되고,
    /// EF 가 자식 BodyId 를 고아시키므로 본문·첨부·AI 도 재부착.</summary>
    private void RekeyStaleCoordinateRow(EmailDbContext ctx, EmailEntity stale, string id,
        IMessageSummary m, string? folderPath, string? folderRole, string userEmail,
        SpecialFolderType specialType, StaleCoordinateRows source)
    {
        var oldId = stale.Id;
        // A tracked entity's primary key cannot be changed, so the stale row's current values are
        // copied into a new untracked instance, which is then given the new id and re-added.
        var entity = (EmailEntity)ctx.Entry(stale).CurrentValues.ToObject();
        entity.Id = id;
        entity.Uid = (long)m.UniqueId.Id;       // 새 폴더 coord 로 갱신
        UpdateExisting(entity, m, folderPath, folderRole, userEmail, specialType);
        // Removing the old row and adding the copy go into the same SaveChanges, so the row and
        // its reattached children move to the new id together or not at all.
        ctx.Emails.Remove(stale);
        ctx.Emails.Add(entity);
        var body = InheritLocalBody(ctx, oldId, id, source.Bodies, source.Attachments);
        var ai = InheritAiData(ctx, oldId, id, source.AiData);
        _log.Info(
            "Rekey moved row → id={Id} (from={Old}) folderRole={Role} uid={Uid} body={Body} att={Att} ai={Ai} — 앱 이동 뒤 새 폴더 좌표(옛 행 삭제+재삽입)",
            LogPrivacy.MailTag(id), LogPrivacy.MailTag(oldId),
            LogPrivacy.FolderTag(entity.FolderRole), entity.Uid,
            body.Copied ? 1 : 0, body.Attachments, ai);
    }

    private static int InheritAiData(EmailDbContext ctx, string oldRowId, string newRowId,
        IReadOnlyDictionary<string, List<EmailAIDataEntity>> source)
    {
        if (!source.TryGetValue(oldRowId, out var rows)) return 0;
        foreach (var r in rows)
        {
            ctx.EmailAIData.Add(new EmailAIDataEntity
            {
                Id = Guid.NewGuid(),
                EmailId = newRowId,
                Lang = r.Lang,
                AiSummary = r.AiSummary,
                ActionJson = r.ActionJson,
                Status = r.Status,
                UpdatedAt = r.UpdatedAt,
            });
        }
        return rows.Count;
    }

    /// <summary>삭제로 결정된 부모 행의 살아있는 자식(본문/첨부/AI) 추적 해제 — 같은 배치에서 새 행의
    /// 자식을 늦게 추가해도 OnDelete(SetNull) 없이 FK 위반이 나지 않도록(고아 방지).</summary>
    private static void DetachChildrenOf(EmailDbContext ctx, HashSet<string> parentIds)
    {
        // Nothing to detach when no parent ids were given.
        if (parentIds.Count == 0) return;
        foreach (var e in ctx.ChangeTracker.Entries<EmailBodyEntity>()
                     .Where(e => e.State == EntityState.Added && parentIds.Contains(e.Entity.Id)).ToList())
            e.State = EntityState.Detached;
        foreach (var e in ctx.ChangeTracker.Entries<EmailAttachmentEntity>()
                     .Where(e => e.State == EntityState.Added && e.Entity.BodyId != null
                                  && parentIds.Contains(e.Entity.BodyId!)).ToList())
            e.State = EntityState.Detached;
        foreach (var e in ctx.ChangeTracker.Entries<EmailAIDataEntity>()
                     .Where(e => e.State == EntityState.Added && e.Entity.EmailId != null
                                  && parentIds.Contains(e.Entity.EmailId!)).ToList())
            e.State = EntityState.Detached;
    }

    private readonly PersistenceController _persistence;
    private readonly GmailLabelNormalizer _normalizer;
    private readonly ImapLogger _log;
    private readonly ReadTrackingRecorder? _readTracking;

    public IMAPStorageManager(PersistenceController persistence,
                              GmailLabelNormalizer normalizer,
                              ImapLogger log,
                              ReadTrackingRecorder? readTracking = null)
    {
        _persistence = persistence;
        _normalizer = normalizer;
        _log = log;
        _readTracking = readTracking;
    }

    /// <summary>folderRole 기반 폴더 종류 판정.</summary>
    public static SpecialFolderType DeriveSpecialFolderType(string? folderRole)
        => folderRole?.ToLowerInvariant() switch
        {
            "trash" => SpecialFolderType.Trash,
            "spam" => SpecialFolderType.Spam,
            "draft" or "drafts" => SpecialFolderType.Draft,
            _ => SpecialFolderType.None,
        };


    /// <summary>폴더 동기화 완료 시 역할 기록 — 이후 청크 배치(Email 조회 없음). 경로는 발산 판정 비교 키.</summary>
    private readonly ConcurrentDictionary<string, string> _syncRoleByPath = new(StringComparer.Ordinal);

    /// <summary>폴더 동기화 완료 시 역할 기록 — 이후 청크 배치(Email 조회 없음).</summary>
    public void NoteFolderSyncRole(string userEmail, string? folderPath, string? folderRole)
    {
        // Without a role there is nothing to record, so an earlier entry for the path is kept.
        if (string.IsNullOrEmpty(userEmail) || string.IsNullOrEmpty(folderRole)) return;
        _syncRoleByPath[SyncRoleKey(userEmail, folderPath)] = folderRole!;
    }

    private string? SyncRoleOf(string userEmail, string? folderPath)
        => _syncRoleByPath.TryGetValue(SyncRoleKey(userEmail, folderPath), out var r) ? r : null;

    /// <summary>
    /// The key is built from the lowercased account, a unit-separator character and the path, with
    /// a null path stored as "INBOX". Paths stay case-sensitive.
    /// </summary>
    private static string SyncRoleKey(string userEmail, string? folderPath)
        => userEmail.ToLowerInvariant() + "\u001F" + (string.IsNullOrEmpty(folderPath) ? "INBOX" : folderPath);

    /// <summary>BATCH_SIZE=50 단위 upsert / 기존 logic.md §1.3 흐름 1.</summary>
    public async Task<uint> PersistEmailChunkAsync(
        IList<IMessageSummary> messages,
        string? folderPath,
        string? folderRole,
        string userEmail,
        SpecialFolderType specialFolderType = SpecialFolderType.None,
        CancellationToken ct = default)
    {
        // 폴더 역할 기억 — 경로→역할 조회(옛 좌표 행 이관 판정)용
        NoteFolderSyncRole(userEmail, folderPath, folderRole);
        // The folder role is recorded before this empty check, so even an empty chunk registers
        // the path's role for later rekey decisions.
        if (messages.Count == 0) return 0;
        uint maxPersistedUid = 0;

        if (specialFolderType != SpecialFolderType.None)
            _log.Info("Persist special folder chunk: {Path} {N} type={Type}", LogPrivacy.FolderTag(folderPath!), messages.Count, specialFolderType);

        var ctx = _persistence.OpenStoreFor(userEmail).Create();
        try
        {
            // This collects read transitions across all batches, so RecordReadsAsync is called
            // once per chunk after every save has finished.
            var syncReads = new List<string>();
            // Messages are processed in slices of 50, each with its own lookups and its own
            // SaveChanges. For example, 120 messages become batches of 50, 50 and 20.
            for (var i = 0; i < messages.Count; i += 50)
            {
                var batchReads = new List<string>();
                var batch = messages.Skip(i).Take(50).ToList();

                var idByMessage = new Dictionary<IMessageSummary, string>();
                var cidByMessage = new Dictionary<IMessageSummary, string?>();
                foreach (var m in batch)
                {
                    var id = ComputeEmailId(m, folderPath);
                    idByMessage[m] = id;
                    cidByMessage[m] = ExtractCid(m);
                }

                var allIds = idByMessage.Values.ToList();
                var allDedupeKeys = cidByMessage.Values
                    .Where(c => !string.IsNullOrEmpty(c))
                    .Select(c => "cid:" + c!)
                    .ToList();

                // 클라이언트가 먼저 넣은 draft 행 — clientID 가 있으면 dedupeKey 로 병합해 동일 RFC822 이중 행 방지.
                var existingById = await ctx.Emails
                    .Where(e => e.AccountEmail == userEmail && allIds.Contains(e.Id))
                    .ToDictionaryAsync(e => e.Id, ct);

                // The dedupe query is skipped when no message in the batch has a client id. A mail
                // sent to oneself can hold its key on two rows (Sent and INBOX copies saved by
                // parallel workers); the non-inbox row stands for the key.
                var existingByDedupe = allDedupeKeys.Count == 0
                    ? new Dictionary<string, EmailEntity>()
                    : (await ctx.Emails
                        .Where(e => e.AccountEmail == userEmail
                                    && e.DedupeKey != null
                                    && allDedupeKeys.Contains(e.DedupeKey))
                        .ToListAsync(ct))
                        .GroupBy(e => e.DedupeKey!)
                        .ToDictionary(g => g.Key, g => g.OrderBy(e => e.FolderRole == "inbox").First());

                // 승격될 옛 draft 행이 가진 본문/첨부 — 새 procured 행으로 상속해 FETCH 로 채운 HTML 을
                // 지우지 않는다. (workflow quick-compose 가 draft 를 먼저 저장해 두면 발송 후 SELECT Drafts 의
                // UID-FETCH 가 멱등성에 걸려 Sent 본문을 채우지 못하고, 승격 시 본문이 통째 사라져
                // 상세가 3~6초 뒤(Processed 행 수신) 다시 그려지던 문제 — 2026-06-01-sent-pane-refill-6s-debug.)
                var promoteSourceIds = existingByDedupe.Values
                    .Where(e => IsDraftRow(e)).Select(e => e.Id).ToList();
                // Body and attachment lookups only run when some dedupe match is a draft row. Only
                // those rows can be promoted with their body inherited.
                var bodyByRowId = promoteSourceIds.Count == 0
                    ? new Dictionary<string, EmailBodyEntity>()
                    : await ctx.EmailBodies.AsNoTracking()
                        .Where(b => promoteSourceIds.Contains(b.Id)).ToDictionaryAsync(b => b.Id, ct);
                var attachmentsByRowId = promoteSourceIds.Count == 0
                    ? new Dictionary<string, List<EmailAttachmentEntity>>(StringComparer.Ordinal)
                    : (await ctx.EmailAttachments.AsNoTracking()
                        .Where(a => a.BodyId != null && promoteSourceIds.Contains(a.BodyId!))
                        .ToListAsync(ct)).GroupBy(a => a.BodyId!).ToDictionary(g => g.Key, g => g.ToList(), StringComparer.Ordinal);

                // 옛 코드(`<folderPath>:<uid>`) 행 로드 — 같은 역할/Message-ID 매칭(rekey)용.
                var staleRows = await LoadStaleCoordinateRowsAsync(ctx, batch, idByMessage, cidByMessage,
                    existingById, existingByDedupe, folderPath, folderRole, userEmail,
                    p => SyncRoleOf(userEmail, p), ct);

                foreach (var m in batch)
                {
                    var id = idByMessage[m];
                    var cid = cidByMessage[m];
                    var dedupeKey = string.IsNullOrEmpty(cid) ? null : "cid:" + cid;

                    existingById.TryGetValue(id, out var byId);
                    EmailEntity? byDk = null;
                    if (dedupeKey != null)
                        existingByDedupe.TryGetValue(dedupeKey, out byDk);

                    // ── self-delivered 중복 — 낙관 행과 병합하지 않고 수신 행을 새로 만든다 ──
                    if (IsSelfDeliveredInboxCopy(m, folderRole!, id, byDk))
                    {
                        _log.Info(
                            "Dedup self-delivered INBOX copy → 승격 보류, 수신 행 신설 (id={Id} optimistic={Opt} folder={Folder})",
                            LogPrivacy.MailTag(id), LogPrivacy.MailTag(byDk!.Id), LogPrivacy.FolderTag(folderPath!));
                        // Clearing the cid and dedupe key makes Decide see no optimistic match, so
                        // the inbox copy becomes its own row without ClientID or DedupeKey and
                        // leaves the optimistic row untouched.
                        cid = null;
                        dedupeKey = null;
                        byDk = null;
                    }

                    var decision = DedupeWinnerTool.Decide(id, cid, byId, byDk);
                    // A skipped local draft does not raise maxPersistedUid, because that only
                    // happens further down.
                    if (decision == DedupeDecision.SkipLocalDraft) continue;

                    EmailEntity? toUpdate = null;
                    // When the row found by id wins and carries a client id, it takes over the
                    // dedupe key. A separate optimistic row holding the same key is deleted so the
                    // key stays unique.
                    if (decision == DedupeDecision.Update && !string.IsNullOrEmpty(cid))
                    {
                        toUpdate = byId;
                        toUpdate!.ClientID = cid;
                        toUpdate.DedupeKey = dedupeKey;
                        if (byDk != null && !ReferenceEquals(byDk, byId))
                        {
                            ctx.Emails.Remove(byDk);
                            _log.Info("Dedup byID wins: delete optimistic id={Id}", LogPrivacy.MailTag(id));
                        }
                    }
                    else if (decision == DedupeDecision.PromoteOptimistic)
                    {
                        var wasDraft = IsDraftRow(byDk);
                        var fresh = CreateFresh(id, m, folderPath, folderRole, userEmail, specialFolderType, cid, promotedFrom: byDk);
                        // 승격 시 낙관 행의 로컬 결정(분류 대기 + 폴더 라벨 적용/순항 재분류 pending + AI 요약)을 이어받는다
                        // — '백업 폴더에서 분류 유지' 로컬 규칙이 IMAP 플래그/라벨 복원보다 반드시 우선하도록(최우선 정책,
                        // 2026-06-03-backup-folder-reclassify-debug-v2.md §11). 우선 폴더 결정은 호출부(classifier) 소관(DedupeWinnerTool 주석).
                        fresh.Action = byDk!.Action;       fresh.AiSummary = byDk.AiSummary;
                        fresh.ProcessedBy = byDk.ProcessedBy;  fresh.Status = byDk.Status;
                        // The old row is deleted and the new one added, because the primary key
                        // changes from the optimistic id to the coordinate id.
                        ctx.Emails.Remove(byDk);
                        ctx.Emails.Add(fresh);
                        // 옛 행의 본문/첨부를 새 행으로 상속(승격에서도 재부착 — 본문 소실 방지).
                        var inherited = InheritLocalBody(ctx, byDk.Id, fresh.Id, bodyByRowId, attachmentsByRowId);
                        _log.Info(
                            "Dedup promote optimistic → id={Id} folderRole={Role} inboxType={Inbox} isDraft={IsDraft} wasDraft={WasDraft} uid={Uid} body={Body} att={Att} (from folder={Folder}) — 옛 행 삭제+재삽입(추적 엔티티 PK 변경 불가)",
                            LogPrivacy.MailTag(id), LogPrivacy.FolderTag(fresh.FolderRole), LogPrivacy.FolderTag(fresh.InboxType),
                            fresh.IsDraft, wasDraft,
                            fresh.Uid, inherited.Copied ? 1 : 0, inherited.Attachments, LogPrivacy.FolderTag(folderPath!));
                        maxPersistedUid = Math.Max(maxPersistedUid, m.UniqueId.Id);
                        // maxPersistedUid was already raised above, because this continue skips
                        // the shared update at the end of the loop.
                        continue;   // UpdateExisting 스킵 — CreateFresh 가 이미 현재 플래그/폴더 역할 반영
                    }
                    else if (decision == DedupeDecision.Update)
                    {
                        toUpdate = byId;
                    }

                    if (toUpdate != null)
                    {
                        // Only a change from unread to read is recorded. Rows that were already
                        // read, and rows that stay unread, add nothing.
                        var armBefore = !toUpdate.IsRead;
                        UpdateExisting(toUpdate, m, folderPath, folderRole, userEmail, specialFolderType);
                        if (armBefore && toUpdate.IsRead)           // 미읽음→읽음 전이 — Insights 기록 후보
                            batchReads.Add(toUpdate.Id);
                    }
                    else
                    {
                        // 같은 역할/Message-ID 의 옛 좌표 행을 새 좌표 행으로 이관(rekey) — 앱이 이동한 메일의
                        // 옛 코드 행과 '갈라진' 자리에 새 행이 생겨, 그 옛 행이 다른 폴더 상세에
                        // 그대로 남아 있던 결함 해소. rekey 는 옛 행의 본문/첨부/AI 를 상속한다.
                        var stale = decision == DedupeDecision.CreateFresh ? staleRows.Take(m) : null;
                        if (stale != null)
                        {
                            RekeyStaleCoordinateRow(ctx, stale, id, m, folderPath, folderRole, userEmail, specialFolderType, staleRows);
                        }
                        else
                        {
                            var fresh = CreateFresh(id, m, folderPath, folderRole, userEmail, specialFolderType, cid);
                            ctx.Emails.Add(fresh);
                            // Only brand-new rows go through UidValidityCarry. Rekeyed rows keep
                            // the values copied from the stale row.
                            UidValidityCarry.Shared.Apply(ctx, fresh, userEmail, folderRole);
                        }
                    }

                    maxPersistedUid = Math.Max(maxPersistedUid, m.UniqueId.Id);
                }

                // 배치 단위 저장 — 실패 시 충돌 행을 추적 해제한 뒤 한 번 재시도, 그래도 실패하면 배치 건너뜀.
                // email_clientID / dedupeKey 유니크 충돌 시 이미 있는 추가 행·이미 없는 삭제 행을 추적 해제.
                var batchSaved = true;
                try
                {
                    await ctx.SaveChangesAsync(ct);
                }
                catch (DbUpdateException ex)
                {
                    _log.Warn("Batch save conflict (resolve duplicates): {Err}", ex.Message);
                    // These are added rows whose id already exists in the store, for example
                    // because another writer inserted it first. They are detached, so the retry
                    // only inserts rows that are still missing.
                    var added = ctx.ChangeTracker.Entries<EmailEntity>()
                        .Where(e => e.State == EntityState.Added)
                        .Select(e => e.Entity)
                        .ToList();
                    var addedIds = added.Select(a => a.Id).ToList();
                    // 부수 쿼리는 비추적 — 추적 프로브는 폐기 분기의 State=Added 조회를 오염시킨다.
                    var exists = (await ctx.Emails.AsNoTracking()
                        .Where(e => e.AccountEmail == userEmail && addedIds.Contains(e.Id))
                        .Select(e => e.Id)
                        .ToListAsync(ct))
                        .ToHashSet(StringComparer.Ordinal);
                    foreach (var row in added)
                    {
                        if (exists.Contains(row.Id))
                            ctx.Entry(row).State = EntityState.Detached;
                    }

                    // Rows marked Deleted that are already gone from the store are detached, so
                    // the retry does not try to delete them a second time.
                    var deleted = ctx.ChangeTracker.Entries<EmailEntity>()
                        .Where(e => e.State == EntityState.Deleted)
                        .Select(e => e.Entity)
                        .ToList();
                    // Added bodies, attachments and AI rows that point at a detached parent id are
                    // detached as well. Otherwise the retry would insert children for a row this
                    // context no longer writes.
                    DetachChildrenOf(ctx, exists);   // 같은 배치의 새 행 자식 FK 고아화 방지
                    if (deleted.Count > 0)
                    {
                        var deletedIds = deleted.Select(d => d.Id).ToList();
                        var stillExists = (await ctx.Emails.AsNoTracking()
                            .Where(e => e.AccountEmail == userEmail && deletedIds.Contains(e.Id))
                            .Select(e => e.Id)
                            .ToListAsync(ct))
                            .ToHashSet(StringComparer.Ordinal);
                        foreach (var row in deleted)
                        {
                            if (!stillExists.Contains(row.Id))
                                ctx.Entry(row).State = EntityState.Detached;
                        }
                    }

                    try
                    {
                        await ctx.SaveChangesAsync(ct);
                    }
                    catch (DbUpdateException retryEx)
                    {
                        _log.Warn("Batch retry still failing — skipped: {Err}", retryEx.Message);
                        // A batch that fails twice is skipped entirely. Its read transitions are
                        // dropped, and later batches still run on the same context.
                        batchSaved = false;     // 저장 실패 배치의 읽음 전이는 기록하지 않는다
                        ctx.ChangeTracker.Clear();
                    }
                }

                // Read transitions are collected per batch and only kept once that batch has
                // saved. This way Insights never records reads that were not stored.
                if (batchSaved) syncReads.AddRange(batchReads);
            }

            // 저장이 확정된 뒤 기록 — 폴더 읽음 전이 양방향(Lanrera 출처 찍기 + 원격 포착) 공용 경로.
            if (syncReads.Count > 0 && _readTracking != null)
                await _readTracking.RecordReadsAsync(syncReads, userEmail, "sync", ct);

            // Returns 0 when nothing was processed. Otherwise it returns the highest UID among
            // handled messages, skipped local drafts excluded, including messages in batches that
            // failed to save.
            return maxPersistedUid;
        }
        finally
        {
            // The context is created once per chunk and always disposed here, on success, early
            // return or exception.
            await ctx.DisposeAsync();
        }
    }

    /// <summary>이미 행이 있으면 흐름 2 (변경분만 갱신). 디폴트값으로 덮어쓰기 금지.</summary>
    private void UpdateExisting(EmailEntity existing, IMessageSummary m, string? folderPath,
                                string? folderRole, string userEmail, SpecialFolderType specialType)
    {
        // uid 모델의 uid 는 현재 폴더에서의 uid — 정본 위치 역할 폴더에서 보이면 좌표를 갱신해
        // 프로브/위치강제가 메일을 따라가게 한다.
        if (LocationRoles.Contains(folderRole!))
            existing.Uid = (long)m.UniqueId.Id;
        // ThreadID 는 MailHeaderTool.Resolve(신호 있으면 재계산·없으면 유지)로 판정한다.
        existing.ThreadID = MailHeaderTool.Resolve(
            (long)(m.GMailThreadId ?? 0UL), existing.ThreadID,
            m.Envelope?.MessageId, m.References, m.Envelope?.InReplyTo);
        existing.AccountEmail = userEmail;
        existing.RfcMessageID = m.Envelope?.MessageId ?? existing.RfcMessageID;
        // Header JSON is only rewritten when the summary actually carries an envelope or headers.
        if (m.Envelope != null || m.Headers != null)
        {
            var headerInfo = EmailHeaderInfo.FromSummary(m);
            existing.HeaderInfoJSON = JsonSerializer.SerializeToUtf8Bytes(headerInfo);
        }
        var from = m.Envelope?.From?.OfType<MailboxAddress>().FirstOrDefault();
        // Missing envelope fields keep the stored value instead of writing null.
        existing.Email = from?.Address ?? existing.Email;
        existing.Sender = from?.Name ?? existing.Sender;
        existing.Subject = m.Envelope?.Subject ?? existing.Subject;
        var toRecipients = ExtractToRecipients(m);
        // An empty recipient list keeps the stored recipients.
        if (!string.IsNullOrEmpty(toRecipients))
            existing.ToRecipients = toRecipients;
        existing.Timestamp = ResolveTimestamp(m, existing.Timestamp);

        // 최근 로컬 라벨 변경 메일은 서버 스냅샷으로 되돌리지 않는다(SWIFT-2026-06-11).
        var localLabelChangePending = RecentLocalChangeRegistry.Shared.IsRecent(existing.Id);
        var customLabels = ExtractCustomLabels(m);
        if (!localLabelChangePending)
        {
            // 서버 라벨 응답이 있거나 추출 결과가 있을 때만 반영 — 라벨 미조회 응답으로 지우지 않는다.
            if (m.GMailLabels != null || customLabels != null)
                existing.Labels = customLabels;
        }

        // InboxType 결정 — 순수 규칙은 InboxTypeResolver.
        var inbox = ResolveInbox(m, folderPath, folderRole, userEmail);
        var normalized = NormalizeInbox(inbox, folderPath, specialType);
        var isDraftAppend = (m.Flags ?? MessageFlags.None).HasFlag(MessageFlags.Draft);
        var wasDraftRow = IsDraftRow(existing);
        // 옛 draft 행이거나 새 \Draft 플래그/Draft 정규화 결과면 Draft 위치로 정규화.
        var treatAsDraft = isDraftAppend || string.Equals(normalized, "Draft", StringComparison.OrdinalIgnoreCase);
        // Draft status is sticky. An existing draft row stays draft regardless of the folder it is
        // seen in.
        if (wasDraftRow || treatAsDraft)
        {
            existing.FolderRole = "draft";
            existing.InboxType = "Draft";
            existing.IsOutgoing = false;
            existing.IsDraft = true;
        }
        else
        {
            existing.IsDraft = false;
            // 방금 앱이 휴지통/스팸으로 옮긴 메일이 그 위치가 아닌 곳에서 관찰되면(옛 폴더가 채 지워지기 전의
            // stale 사본) 위치 정보를 되돌리지 않는다. 판정은 폴더 종류·역할·라벨 근거로 한다.
            if (!IsTrashOrSpamObservation(m, folderRole, specialType)
                && RecentlyMovedRegistry.Shared.IsRecentlyMovedToTrashOrSpam(existing.Id))
            {
                _log.Info("⏸️ 방금 이동 메일 stale \\Inbox 복원 보류 (id={Id} folder={Folder})",
                    LogPrivacy.MailTag(existing.Id), LogPrivacy.FolderTag(folderPath!));
            }
            else
            {
                // InboxType is only overwritten from canonical location roles. Other folders only
                // pass through the folder-role resolver.
                if (LocationRoles.Contains(folderRole!))
                    existing.InboxType = normalized;
                existing.FolderRole = ResolveFolderRoleForSync(folderRole, existing.FolderRole);
            }
        }
        // While a local label change is pending, the server's read and flagged states are ignored
        // together with its labels.
        if (!localLabelChangePending)
        {
            var flagsBool = m.Flags ?? MessageFlags.None;
            existing.IsRead = flagsBool.HasFlag(MessageFlags.Seen);
            existing.IsFlagged = flagsBool.HasFlag(MessageFlags.Flagged);
        }

        FixSenderForNotificationEmail(existing, userEmail);
    }

    /// <summary>신규 EmailEntity 행 구성.</summary>
    private EmailEntity CreateFresh(string id, IMessageSummary m, string? folderPath,
                                    string? folderRole, string userEmail,
                                    SpecialFolderType specialType, string? cid,
                                    EmailEntity? promotedFrom = null)
    {
        var from = m.Envelope?.From?.OfType<MailboxAddress>().FirstOrDefault();
        var inbox = ResolveInbox(m, folderPath, folderRole, userEmail);
        var normalized = NormalizeInbox(inbox, folderPath, specialType);
        // 승격 원본이 draft 행이면 새 행도 draft 로 둔다.
        var isLocalAppend = IsDraftRow(promotedFrom);
        // A row promoted from a local draft stays a draft even if the server copy has no \Draft
        // flag.
        var isDraft = ((m.Flags ?? MessageFlags.None).HasFlag(MessageFlags.Draft)) || isLocalAppend;
        // UID 유효 = 정본 위치 역할 폴더이고, draft 승격 행이면 Drafts 폴더일 때만.
        var uidValid = LocationRoles.Contains(folderRole!)
            && (!isLocalAppend || string.Equals(folderRole, "draft", StringComparison.OrdinalIgnoreCase));
        // 보낸편지함 판정 — 폴더 역할 또는 InboxType(Sent).
        var isSentFolder = string.Equals(folderRole, "sent", StringComparison.OrdinalIgnoreCase)
            || string.Equals(normalized, "Sent", StringComparison.OrdinalIgnoreCase);
        var threadId = MailHeaderTool.Resolve(
            (long)(m.GMailThreadId ?? 0UL), 0L,
            m.Envelope?.MessageId, m.References, m.Envelope?.InReplyTo);

        var entity = new EmailEntity
        {
            Id = id,
            AccountEmail = userEmail,
            Uid = uidValid ? (long)m.UniqueId.Id : 0L,
            ThreadID = threadId,
            RfcMessageID = m.Envelope?.MessageId,
            Email = from?.Address,
            Sender = from?.Name,
            Subject = m.Envelope?.Subject,
            ToRecipients = ExtractToRecipients(m),
            Timestamp = ResolveTimestamp(m, null),
            FolderRole = isDraft ? "draft" : ResolveFolderRoleForSync(folderRole, null),
            InboxType = isDraft ? "Draft" : normalized,
            IsOutgoing = isSentFolder && !isDraft,
            IsRead = (m.Flags ?? MessageFlags.None).HasFlag(MessageFlags.Seen),
            IsDraft = isDraft || string.Equals(normalized, "Draft", StringComparison.OrdinalIgnoreCase),
            IsFlagged = (m.Flags ?? MessageFlags.None).HasFlag(MessageFlags.Flagged),
            Labels = ExtractCustomLabels(m),
            ClientID = cid,
            DedupeKey = string.IsNullOrEmpty(cid) ? null : "cid:" + cid,
            HeaderInfoJSON = (m.Envelope == null && m.Headers == null)
                ? null
                : JsonSerializer.SerializeToUtf8Bytes(EmailHeaderInfo.FromSummary(m)),
        };
        FixSenderForNotificationEmail(entity, userEmail);
        return entity;
    }

    /// <summary>sanitize 된 folderPath + uid 기반 행 id (EmailIdKeyTool).</summary>
    public static string ComputeEmailId(IMessageSummary m, string? folderPath)
        => EmailIdKeyTool.Compute(m.GMailMessageId ?? 0, m.UniqueId.Id, folderPath);

    public static string? ExtractCid(IMessageSummary m)
    {
        if (m.Headers == null) return null;
        var cid = m.Headers["X-Lanrera-Client-ID"];
        // Whitespace-only values count as missing, and the value is trimmed before it is used as
        // ClientID and in "cid:" keys.
        return string.IsNullOrWhiteSpace(cid) ? null : cid.Trim();
    }

    /// <summary>ThreadID fallback — MailHeaderTool.ComputeFallbackThreadId.
    /// 우선순위: References[0] → In-Reply-To → Message-ID.</summary>
    internal static long ComputeFallbackThreadId(IMessageSummary m)
        => MailHeaderTool.ComputeFallbackThreadId(
            m.Envelope?.MessageId, m.References, m.Envelope?.InReplyTo);

    /// <summary>백필을 계정당 1회 실행하기 위한 예약 완료 기록 — 실패해도 재시도 루프 없음.</summary>
    private readonly ConcurrentDictionary<string, byte> _threadBackfillDone = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>ThreadID = 0 으로 저장된 기존 행에 새 규칙(References/In-Reply-To/Message-ID)을 적용해 일괄 복원.
    /// ThreadID 는 INSERT 시 초기화되므로 규칙 수정 뒤 자연 FETCH 가 모든 기존 행을
    /// 덮어쓰지 않는 한 옛 '새 스레드' 행이 그대로 남던 회귀를 막는다. 계정당 1회 실행.</summary>
    public async Task BackfillMissingThreadIdsAsync(string userEmail, CancellationToken ct = default)
    {
        // The account is marked before any work starts. A cancelled or failed run is not retried
        // for that account while this instance lives.
        if (!_threadBackfillDone.TryAdd(userEmail, 0)) return;   // 예약 기록 시점에 계정당 1회로 고정.
        const int page = 500;
        var updated = 0;
        var scanned = 0;
        // This is a keyset cursor on Id. Rows that stay at ThreadID 0 are never read again, and
        // rows that get filled drop out of the filter.
        var lastId = "";    // 키셋 커서 — 같은 행을 다시 만나지 않음.
        for (;;)
        {
            ct.ThrowIfCancellationRequested();
            // Each page uses its own context, so tracked entities do not pile up across pages.
            var ctx = _persistence.OpenStoreFor(userEmail).Create();
            try
            {
                var rows = await ctx.Emails
                    .Where(e => e.AccountEmail == userEmail
                                && e.ThreadID == 0
                                && string.Compare(e.Id, lastId) > 0)
                    .OrderBy(e => e.Id)
                    .Take(page)
                    .ToListAsync(ct);
                if (rows.Count == 0) break;

                var dirty = 0;
                foreach (var row in rows)
                {
                    scanned++;
                    var computed = ComputeThreadIdFromStored(row);
                    // When no id can be derived, the row is left at 0 and just counted as scanned.
                    if (computed == 0) continue;
                    row.ThreadID = computed;
                    dirty++;
                }
                if (dirty > 0)
                {
                    await ctx.SaveChangesAsync(ct);
                    updated += dirty;
                }
                lastId = rows[rows.Count - 1].Id;
                // A page shorter than 500 is the last one, which saves one extra empty query.
                if (rows.Count < page) break;
            }
            finally
            {
                await ctx.DisposeAsync();
            }
        }
        if (scanned > 0)
            _log.Info("ThreadID backfill {Email}: {Updated}/{Scanned} rows filled", userEmail, updated, scanned);
    }

    /// <summary>이미 저장된 행으로부터 ThreadID 재계산 — HeaderInfoJSON 의 References/InReplyTo 우선, 그 다음 RfcMessageID.</summary>
    private static long ComputeThreadIdFromStored(EmailEntity row)
    {
        // ThreadID 재계산 — MailHeaderTool.HashOrZero. DTO 리스트 접근은 디코딩만.
        var seed = MailHeaderTool.NormalizeMessageId(row.RfcMessageID);
        List<string>? refs = null;
        string? inReplyTo = null;
        if (row.HeaderInfoJSON is { Length: > 0 })
        {
            try
            {
                var info = JsonSerializer.Deserialize<EmailHeaderInfo>(row.HeaderInfoJSON!);
                if (info != null)
                {
                    refs = info.References?
                        .Select(MailHeaderTool.NormalizeMessageId)
                        .Where(r => r is not null)
                        .Select(r => r!)
                        .ToList();
                    inReplyTo = MailHeaderTool.NormalizeMessageId(info.InReplyTo);
                    // The Message-ID stored in the header JSON is only used when the RfcMessageID
                    // column gives nothing.
                    if (seed is null) seed = MailHeaderTool.NormalizeMessageId(info.MessageId);
                }
            }
            catch (JsonException) { /* malformed JSON — skip */ }
        }
        return MailHeaderTool.HashOrZero(seed, refs, inReplyTo);
    }

    private static string? ExtractToRecipients(IMessageSummary m)
    {
        var to = m.Envelope?.To?.OfType<MailboxAddress>()
            .Select(a => a.Address)
            .Where(a => !string.IsNullOrEmpty(a))
            .ToList();
        // Addresses are joined with commas, and null is returned when none are left, so callers
        // can keep existing recipients.
        return to is { Count: > 0 } ? string.Join(",", to) : null;
    }

    private string? ExtractCustomLabels(IMessageSummary m)
        => CustomLabelExtractTool.Extract(m.GMailLabels, _normalizer);

    /// <summary>InboxType 결정 계산 — 순수 규칙은 InboxTypeResolver, 진입점만 호출부 어휘에 맞춘다.</summary>
    private string? ResolveInbox(
        IMessageSummary m,
        string? folderPath,
        string? folderRole,
        string userEmail)
        => InboxTypeResolver.Resolve(
            folderPath,
            m.Envelope?.From?.OfType<MailboxAddress>().FirstOrDefault()?.Address,
            userEmail,
            m.GMailLabels?.ToArray(),
            _normalizer);

    /// <summary>동기화 시 물리 폴더 역할 반영 — 순수 규칙은 FolderLocationResolveTool, 진입점만 호출부 어휘에 맞춘다.</summary>
    private static string? ResolveFolderRoleForSync(string? folderRole, string? existingRole)
        => FolderLocationResolveTool.Resolve(folderRole, existingRole);

    /// <summary>휴지통/스팸 귀환 relocate 억제용 관찰 — 이 메일이 지금 '휴지통 또는 스팸' 위치에 있는 행인가.
    /// 순수 규칙은 TrashSpamObservationTool — 폴더 종류·역할과 라벨 증거를 본다.</summary>
    private static bool IsTrashOrSpamObservation(IMessageSummary m, string? folderRole,
                                                 SpecialFolderType specialType)
        => TrashSpamObservationTool.IsTrashOrSpam(specialType, folderRole, m.GMailLabels);

    /// <summary>폴더 + Gmail 라벨 기준 inbox_type.</summary>
    public string NormalizeInbox(string? raw, string? folderPath, SpecialFolderType specialType)
        => SpecialFolderCanonicalTool.Normalize(raw, folderPath, specialType);

    /// <summary>본문 Date → INTERNALDATE. 시각 정규화는 DateNormalizeTool.</summary>
    public DateTime? ResolveTimestamp(IMessageSummary m, DateTime? fallback)
        => DateNormalizeTool.Resolve(
            m.Envelope?.Date?.UtcDateTime, m.InternalDate?.UtcDateTime, fallback);

    /// <summary>이미 동기화된 안내 메일 행 보정 — 순수 규칙은 EmailAddressMatchTool, 진입점만 호출부 어휘에 맞춘다.</summary>
    public static void FixSenderForNotificationEmail(EmailEntity entity, string accountEmail)
        => EmailAddressMatchTool.Fix(entity, accountEmail);

    /// <summary>옛 좌표 행 묶음 — Message-ID 별 대기열과 이관할 본문/첨부/AI.</summary>
    private sealed class StaleCoordinateRows
    {
        public static readonly StaleCoordinateRows Empty = new(
            new Dictionary<string, Queue<EmailEntity>>(StringComparer.Ordinal),
            new Dictionary<string, EmailBodyEntity>(StringComparer.Ordinal),
            new Dictionary<string, List<EmailAttachmentEntity>>(StringComparer.Ordinal),
            new Dictionary<string, List<EmailAIDataEntity>>(StringComparer.Ordinal));

        private readonly Dictionary<string, Queue<EmailEntity>> _byMessageId;

        public IReadOnlyDictionary<string, EmailBodyEntity> Bodies { get; }
        public IReadOnlyDictionary<string, List<EmailAttachmentEntity>> Attachments { get; }
        public IReadOnlyDictionary<string, List<EmailAIDataEntity>> AiData { get; }

        public StaleCoordinateRows(Dictionary<string, Queue<EmailEntity>> byMessageId,
            IReadOnlyDictionary<string, EmailBodyEntity> bodies,
            IReadOnlyDictionary<string, List<EmailAttachmentEntity>> attachments,
            IReadOnlyDictionary<string, List<EmailAIDataEntity>> aiData)
        {
            _byMessageId = byMessageId;
            Bodies = bodies;
            Attachments = attachments;
            AiData = aiData;
        }

        /// <summary>비-Gmail 메시지의 Message-ID 에 해당하는 옛 좌표 행을 하나 꺼낸다.</summary>
        public EmailEntity? Take(IMessageSummary m)
        {
            // Gmail messages never rekey, which matches the filter in
            // LoadStaleCoordinateRowsAsync.
            if ((m.GMailMessageId ?? 0) != 0) return null;
            var mid = m.Envelope?.MessageId;
            if (string.IsNullOrEmpty(mid) || !_byMessageId.TryGetValue(mid, out var q) || q.Count == 0)
                return null;
            // Dequeue removes the row, so the same stale row is never handed out twice in a batch.
            return q.Dequeue();
        }
    }
}
