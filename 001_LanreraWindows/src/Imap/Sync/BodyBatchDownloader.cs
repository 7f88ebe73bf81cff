/*
 * Downloads message bodies for a batch of IMAP UIDs into the per-account store and runs repair
 * passes over rows already stored. DownloadAsync first runs the PartID and subject-snippet
 * backfills, then calls DownloadOneAsync for each UID and reports progress and a final Completed,
 * Stopped or Failed state to the optional SyncStateManager. DownloadOneAsync prefers the
 * BodyFetcher path through BODYSTRUCTURE and otherwise fetches the whole MIME message, writes the
 * body row, recomposes the subject snippet and stores attachments either in the row or on disk.
 * Each repair pass is guarded by a concurrent dictionary keyed "email|folderRole", so it runs once
 * per instance; the key is removed again when a pass was capped, cancelled or failed, so a later
 * call retries it. All IMAP reads go through ImapConnectionGate.AcquireOrPassAsync.
 */
using MailKit;
using MailKit.Net.Imap;
using Microsoft.EntityFrameworkCore;
using MimeKit;
using Lanrera.Windows.Core;
using Lanrera.Windows.Data;
using Lanrera.Windows.Logger;
using Lanrera.Windows.Models;
using System.Collections.Concurrent;

namespace Lanrera.Windows.Imap.Sync;

public sealed class BodyBatchDownloader
{
    private readonly PersistenceController _persistence;
    private readonly AppPaths _paths;
    private readonly ImapLogger _log;
    /// <summary>
    /// Optional; when null, DownloadAsync does no progress or final-state reporting.
    /// </summary>
    private readonly SyncStateManager? _syncState;
    /// <summary>
    /// Optional; when null, DownloadOneAsync skips the BODYSTRUCTURE path and always fetches the
    /// full message.
    /// </summary>
    private readonly BodyFetcher? _bodyFetcher;

    /// <summary>
    /// Used as a concurrent set of "email|folderRole" keys; the byte value is unused. TryAdd claims
    /// a key before any work, so a second concurrent call for the same folder returns at once.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _partIdBackfilled = new();
    /// <summary>
    /// Caps the distinct UIDs sent in one BODYSTRUCTURE fetch; with 450 UIDs needing repair, 300
    /// are handled and the key is released so the next call picks up the rest.
    /// </summary>
    private const int PartIdBackfillMaxUids = 300;

    private readonly ConcurrentDictionary<string, byte> _subjectSnippetBackfilled = new();
    private const int SubjectSnippetBackfillMaxRows = 500;

    private readonly ConcurrentDictionary<string, byte> _missingBodyBackfilled = new();
    /// <summary>
    /// Up to 500 newest headers without a body row are scanned, and at most 30 distinct UIDs from
    /// them are fetched in one pass.
    /// </summary>
    private const int MissingBodyBackfillScanRows = 500;
    private const int MissingBodyBackfillMaxUids = 30;

    private readonly ConcurrentDictionary<string, byte> _legacyCharsetRepaired = new();
    /// <summary>
    /// Only the 2000 newest matching rows are examined per pass.
    /// </summary>
    private const int LegacyCharsetRepairScanRows = 2000;

    public BodyBatchDownloader(PersistenceController persistence, AppPaths paths, ImapLogger log, SyncStateManager? syncState = null, BodyFetcher? bodyFetcher = null)
    {
        _persistence = persistence;
        _paths = paths;
        _log = log;
        _syncState = syncState;
        _bodyFetcher = bodyFetcher;
    }

    /// <summary>
    /// The backfills run before the empty-list check, so they happen even for an empty batch.
    /// Cancellation and gate timeouts stop the loop, while any other per-UID error is logged and
    /// the next UID is tried.
    /// </summary>
    public async Task DownloadAsync(
        string email,
        ImapClient client,
        string folderRole,
        IMailFolder folder,
        IEnumerable<UniqueId> uids,
        CancellationToken ct = default,
        ImapConnectionGate? gate = null)
    {
        await BackfillMissingPartIdsAsync(email, folderRole, folder, ct, gate);
        await BackfillSubjectSnippetsAsync(email, folderRole, ct);

        // Materialises the sequence once so Count and the loop do not enumerate a lazy source
        // twice.
        var uidList = uids as IReadOnlyList<UniqueId> ?? uids.ToList();
        if (uidList.Count == 0) return;

        // Reports the total with zero done before the first fetch.
        _syncState?.UpdateBodySyncProgress(email, folderRole, uidList.Count, 0);

        var fetchedCount = 0;
        string? failureCode = null;       // 이유별 집계
        var cancelled = false;
        try
        {
            foreach (var uid in uidList)
            {
                // Checked before each UID so a cancel between fetches ends the batch as Stopped
                // without throwing.
                if (ct.IsCancellationRequested) { cancelled = true; break; }
                try
                {
                    await DownloadOneAsync(email, folderRole, folder, uid, ct, gate);
                }
                catch (OperationCanceledException) { cancelled = true; break; }
                catch (TimeoutException te)
                {
                    // A gate wait timeout ends the whole batch rather than moving to the next UID,
                    // and the state becomes Failed with code "gate_timeout".
                    _log.Warn("Body batch aborted at {Uid} (gate wait): {Err}", uid.Id, te.Message);
                    failureCode = "gate_timeout";
                    break;
                }
                catch (Exception ex)
                {
                    _log.Warn("Body fetch failed {Uid}: {Err}", uid.Id, ex.Message);
                    // ??= keeps the first failure code; if UID 5 fails with A and UID 9 with B,
                    // the code stays "fetch:A" while both are logged.
                    failureCode ??= $"fetch:{SyncStateManager.FailureCodeOf(ex)}";
                }
                // Failed UIDs are counted too, so the count reaches uidList.Count when the loop
                // runs through; a break leaves it short.
                _syncState?.UpdateBodySyncProgress(email, folderRole, uidList.Count, ++fetchedCount);
            }
        }
        finally
        {
            // 실패 사유가 남았으면 Stopped가 아니라 Failed로.
            if (failureCode is not null) _syncState?.MarkBodySyncFailed(email, folderRole, failureCode);
            else if (cancelled) _syncState?.MarkBodySyncStopped(email, folderRole);
            else _syncState?.MarkBodySyncCompleted(email, folderRole);
        }
    }

    /// <summary>
    /// Runs the store repairs for one account+folderRole: attachment PartIDs
    /// from BODYSTRUCTURE, legacy Korean charset bodies, subject snippets and
    /// missing bodies. Each repair runs once per process run unless it was
    /// capped or failed.
    /// </summary>
    public async Task BackfillPartIdsAsync(string email, string folderRole, IMailFolder folder, CancellationToken ct = default, ImapConnectionGate? gate = null)
    {
        await BackfillMissingPartIdsAsync(email, folderRole, folder, ct, gate);
        // Running the charset repair before the snippet backfill means the snippet backfill reads
        // bodies that are already repaired.
        await RepairLegacyCharsetBodiesAsync(email, folderRole, ct);
        await BackfillSubjectSnippetsAsync(email, folderRole, ct);
        await BackfillMissingBodiesAsync(email, folderRole, folder, ct, gate);
    }

    /// <summary>
    /// Finds attachment rows with no PartID, no stored data and no local path, fetches
    /// BODYSTRUCTURE for their messages in one request and fills PartID from the leaf that
    /// AttachmentManager.MatchPart pairs with each row.
    /// </summary>
    private async Task BackfillMissingPartIdsAsync(string email, string folderRole, IMailFolder folder, CancellationToken ct, ImapConnectionGate? gate)
    {
        var key = $"{email}|{folderRole}";
        if (!_partIdBackfilled.TryAdd(key, 0)) return;

        // Stays true for an uncapped pass, including one that matched nothing, so the key is kept
        // and the pass is not repeated in this instance.
        var runCompleted = true;
        try
        {
            await using var ctx = _persistence.OpenStoreFor(email).Create();
            var rows = await (from a in ctx.EmailAttachments
                              join e in ctx.Emails on a.BodyId equals e.Id
                              where e.AccountEmail == email
                                 && e.FolderRole == folderRole
                                 && (a.PartID == null || a.PartID == "")
                                 && a.Data == null
                                 && (a.LocalPath == null || a.LocalPath == "")
                              select new { Att = a, e.Uid })
                             .ToListAsync(ct);
            if (rows.Count == 0) return;

            // One group per message UID, so each UID appears once in the FETCH even when it has
            // several attachment rows.
            var groups = rows.GroupBy(r => r.Uid).ToList();
            if (groups.Count > PartIdBackfillMaxUids)
            {
                // Capped pass: the key is released so the next run continues.
                groups = groups.Take(PartIdBackfillMaxUids).ToList();
                runCompleted = false;
            }

            IList<IMessageSummary> summaries;
            // The gate is held only for opening and fetching; matching and saving happen after it
            // is released.
            using (await ImapConnectionGate.AcquireOrPassAsync(gate, ImapConnectionGate.DefaultWaitLimit, ct, true))
            {
                // An already open folder is used in whatever mode it has; otherwise it is opened
                // read-only.
                if (!folder.IsOpen) await folder.OpenAsync(FolderAccess.ReadOnly, ct);
                summaries = await folder.FetchAsync(
                    groups.Select(g => new UniqueId((uint)g.Key)).ToList(),
                    new FetchRequest(MessageSummaryItems.UniqueId | MessageSummaryItems.BodyStructure),
                    ct);
            }
            // Rows whose UID is missing from the reply are skipped below and keep their empty
            // PartID.
            var byUid = new Dictionary<long, IMessageSummary>();
            foreach (var s in summaries) byUid[(long)s.UniqueId.Id] = s;

            var fixedCount = 0;
            foreach (var g in groups)
            {
                // Groups with no summary or no body structure are skipped without marking the pass
                // incomplete.
                if (!byUid.TryGetValue(g.Key, out var summary) || summary.Body is null) continue;
                // Walks the whole MIME tree from the root with an empty part prefix and keeps only
                // the leaves treated as attachments.
                var leaves = BodyFetcher.FilterAttachments(BodyFetcher.ExtractAllParts(summary.Body, ""));
                foreach (var r in g)
                {
                    var part = AttachmentManager.MatchPart(leaves, r.Att);
                    // Matches only a non-null part whose PartId is non-empty; rows without such a
                    // match are left as they were.
                    if (part is { PartId.Length: > 0 })
                    {
                        r.Att.PartID = part.PartId;
                        fixedCount++;
                    }
                }
            }
            if (fixedCount > 0)
            {
                // The rows were loaded by this tracked context, so saving writes the PartID
                // changes directly.
                await ctx.SaveChangesAsync(ct);
                _log.Info("PartID backfill {Email}/{Role}: {N}/{Total} rows recovered", email, folderRole, fixedCount, rows.Count);
            }
            else
            {
                _log.Warn("PartID backfill {Email}/{Role}: {Total} rows, 0 matched", email, folderRole, rows.Count);
            }
        }
        catch (Exception ex)
        {
            // This also catches OperationCanceledException, so a cancelled pass is logged and
            // swallowed here, with its key released.
            runCompleted = false;
            _log.Warn("PartID backfill failed ({Email}/{Role}): {Err}", email, folderRole, ex.Message);
        }
        finally
        {
            if (!runCompleted)
                _partIdBackfilled.TryRemove(key, out _);
        }
    }

    /// <summary>
    /// For a "**head** - snippet" subject, recomposes the snippet from the
    /// repaired body; failing that, repairs the stored snippet text itself.
    /// </summary>
    private static string? RepairSubjectSnippet(string? subject, string? plain, string? html)
    {
        // A null or empty subject goes straight to snippet composition; if that yields null, the
        // original value is returned.
        if (string.IsNullOrEmpty(subject))
            return BodyFetcher.ComposeSubjectWithSnippet(subject, plain, html) ?? subject;
        var sep = subject.IndexOf("** - ", StringComparison.Ordinal);
        // Requires a subject starting with "**" and a separator at index 2 or later; -1 (not
        // found) and a separator at index 0 are both rejected. For "**Hi** - text" the separator
        // is at 4, the head is "**Hi**" and the old snippet is "text".
        if (!subject.StartsWith("**", StringComparison.Ordinal) || sep < 2)
            return subject;
        var head = subject[..(sep + 2)];
        // A snippet composed from the repaired body replaces the whole old snippet.
        var composed = BodyFetcher.ComposeSubjectWithSnippet(head, plain, html);
        if (composed is not null) return composed;
        // Fallback that repairs only the stored snippet text; null means no repair applied, so the
        // subject is returned unchanged.
        var repaired = MIMEBodyExtractor.TryRepairLatin1MisreadKorean(subject[(sep + 5)..]);
        return repaired is null ? subject : head + " - " + repaired;
    }

    /// <summary>
    /// Recomposes subjects for rows that have body content but whose subject is null or lacks " -
    /// ", newest first and at most 500. The key is released only on an exception, so a pass that
    /// reaches the 500-row cap is not repeated in this instance.
    /// </summary>
    private async Task BackfillSubjectSnippetsAsync(string email, string folderRole, CancellationToken ct)
    {
        var key = $"{email}|{folderRole}";
        if (!_subjectSnippetBackfilled.TryAdd(key, 0)) return;

        try
        {
            await using var ctx = _persistence.OpenStoreFor(email).Create();
            var rows = await (from e in ctx.Emails
                              join b in ctx.EmailBodies on e.Id equals b.Id
                              where e.AccountEmail == email
                                 && e.FolderRole == folderRole
                                 && b.HasBodyContent
                                 && (e.Subject == null || !e.Subject.Contains(" - "))
                              orderby e.Timestamp descending
                              select new { Row = e, b.ImapPlainBody, b.ImapHtmlBody })
                             .Take(SubjectSnippetBackfillMaxRows)
                             .ToListAsync(ct);

            if (rows.Count == 0) return;

            var patchedCount = 0;
            foreach (var r in rows)
            {
                // Null means nothing was composed for this row, and it is left untouched.
                var updated = BodyFetcher.ComposeSubjectWithSnippet(r.Row.Subject, r.ImapPlainBody, r.ImapHtmlBody);
                if (updated is null) continue;
                r.Row.Subject = updated;
                patchedCount++;
            }
            if (patchedCount > 0)
            {
                await ctx.SaveChangesAsync(ct);
                _log.Info("Subject snippet backfill: {N}행 재합성 ({Acc}/{Role}, 후보 {C}행)", patchedCount, email, folderRole, rows.Count);
            }
            else
            {
                _log.Info("Subject snippet backfill: nothing to patch ({Acc}/{Role}, 후보 {N}행)", email, folderRole, rows.Count);
            }
        }
        catch (OperationCanceledException) { _subjectSnippetBackfilled.TryRemove(key, out _); throw; }
        catch (Exception ex)
        {
            // Any other failure is logged and not rethrown, so DownloadAsync goes on with its
            // batch.
            _subjectSnippetBackfilled.TryRemove(key, out _);
            _log.Warn("Subject snippet backfill failed ({Acc}/{Role}): {Err}", email, folderRole, ex.Message);
        }
    }

    /// <summary>
    /// The header fields needed to decide whether a row without a body can be fetched.
    /// </summary>
    internal sealed record MissingBodyCandidate(
        string Id,
        long Uid,
        bool IsDraft,
        string? FolderRole);

    /// <summary>
    /// Excludes non-positive UIDs, rows flagged as drafts and rows whose folder role is "draft" in
    /// any letter case.
    /// </summary>
    internal static bool IsMissingBodyBackfillTarget(MissingBodyCandidate c)
        => c.Uid > 0
           && !c.IsDraft
           && !string.Equals(c.FolderRole, "draft", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Keeps input order, drops ineligible candidates and repeated UIDs (the first one wins), and
    /// stops at maxUids. truncated is set only when one more eligible, unseen UID follows a full
    /// list: with maxUids 2 and UIDs 5,5,7,9 it returns 5,7 with truncated true, while 5,5,7 gives
    /// truncated false.
    /// </summary>
    internal static IReadOnlyList<MissingBodyCandidate> SelectMissingBodyTargets(
        IEnumerable<MissingBodyCandidate> candidates,
        int maxUids,
        out bool truncated)
    {
        truncated = false;
        var selected = new List<MissingBodyCandidate>();
        var seenUids = new HashSet<long>();
        foreach (var candidate in candidates)
        {
            if (!IsMissingBodyBackfillTarget(candidate)) continue;
            if (!seenUids.Add(candidate.Uid)) continue;
            if (selected.Count >= maxUids)
            {
                truncated = true;
                break;
            }
            selected.Add(candidate);
        }
        return selected;
    }

    public async Task<IReadOnlyList<UniqueId>> ResolveMissingBodyUidsAsync(
        string email,
        string folderRole,
        int limit,
        CancellationToken ct = default)
    {
        // Trash and spam folders get no body lookups; an empty list is returned without opening
        // the store.
        if (string.Equals(folderRole, "trash", StringComparison.OrdinalIgnoreCase)
            || string.Equals(folderRole, "spam", StringComparison.OrdinalIgnoreCase))
        {
            return Array.Empty<UniqueId>();
        }

        await using var ctx = _persistence.OpenStoreFor(email).Create();
        // Selects headers with no body row of the same Id, newest first; the filter runs after
        // Take, so drafts, non-positive and duplicate UIDs can leave fewer than limit results.
        var rows = await (from e in ctx.Emails
                          where e.AccountEmail == email
                             && e.FolderRole == folderRole
                             && !ctx.EmailBodies.Any(b => b.Id == e.Id)
                          orderby e.Timestamp descending
                          select new MissingBodyCandidate(e.Id, e.Uid, e.IsDraft, e.FolderRole))
                         .Take(limit)
                         .ToListAsync(ct);

        if (rows.Count == 0) return Array.Empty<UniqueId>();

        // At most limit rows come in, so the cap here can never be exceeded and truncated is not
        // needed.
        var selected = SelectMissingBodyTargets(rows, limit, out _);

        // The filter above guarantees Uid > 0 before the cast to uint.
        return selected.Select(t => new UniqueId((uint)t.Uid)).ToList();
    }

    /// <summary>
    /// Fetches bodies for stored headers that lack one, at most 30 UIDs per pass, then counts how
    /// many actually gained a body row to decide whether the pass is complete.
    /// </summary>
    private async Task BackfillMissingBodiesAsync(string email, string folderRole, IMailFolder folder, CancellationToken ct, ImapConnectionGate? gate)
    {
        var key = $"{email}|{folderRole}";
        if (!_missingBodyBackfilled.TryAdd(key, 0)) return;

        var runCompleted = true;
        try
        {
            await using var ctx = _persistence.OpenStoreFor(email).Create();
            var rows = await (from e in ctx.Emails
                              where e.AccountEmail == email
                                 && e.FolderRole == folderRole
                                 && !ctx.EmailBodies.Any(b => b.Id == e.Id)
                              orderby e.Timestamp descending
                              select new MissingBodyCandidate(e.Id, e.Uid, e.IsDraft, e.FolderRole))
                             .Take(MissingBodyBackfillScanRows)
                             .ToListAsync(ct);

            if (rows.Count == 0) return;

            var targets = SelectMissingBodyTargets(rows, MissingBodyBackfillMaxUids, out var truncated);
            // More eligible UIDs than the cap marks the pass incomplete, so the key is released
            // and the next call continues.
            if (truncated) runCompleted = false;
            // truncated can only be true when 30 targets were selected, so an empty target list
            // always keeps the key.
            if (targets.Count == 0)
            {
                _log.Info("Body backfill: {N}행 결손이나 fetch 대상 0 ({Acc}/{Role}, 초안·Uid<=0 제외)",
                    rows.Count, email, folderRole);
                return;
            }

            _log.Info("Body backfill start: {Acc}/{Role} {N}건 (후보 {C}행{More})",
                email, folderRole, targets.Count, rows.Count, truncated ? ", 상한 초과" : "");

            // Targets are fetched one by one: cancellation is rethrown, a gate timeout stops the
            // loop, and other errors are logged before the next target.
            foreach (var target in targets)
            {
                try
                {
                    await DownloadOneAsync(email, folderRole, folder, new UniqueId((uint)target.Uid), ct, gate);
                }
                catch (OperationCanceledException)
                {
                    runCompleted = false;
                    throw;
                }
                catch (TimeoutException te)
                {
                    runCompleted = false;
                    _log.Warn("Body backfill aborted at {Uid} (gate wait, {Acc}/{Role}): {Err}",
                        target.Uid, email, folderRole, te.Message);
                    break;
                }
                catch (Exception ex)
                {
                    _log.Warn("Body backfill fetch failed {Uid} ({Acc}/{Role}): {Err}",
                        target.Uid, email, folderRole, ex.Message);
                }
            }

            // Recounts in a fresh context because DownloadOneAsync saves through its own contexts;
            // with 30 targets and 28 bodies found, the key is released and a later call retries.
            var targetIds = targets.Select(t => t.Id).ToList();
            await using var ctx2 = _persistence.OpenStoreFor(email).Create();
            var withBody = await ctx2.EmailBodies.CountAsync(b => targetIds.Contains(b.Id), ct);
            if (withBody < targets.Count) runCompleted = false;
            _log.Info("Body backfill complete: {Acc}/{Role} {N}/{Total} rows recovered",
                email, folderRole, withBody, targets.Count);
        }
        catch (OperationCanceledException)
        {
            runCompleted = false;
            throw;
        }
        catch (Exception ex)
        {
            runCompleted = false;
            _log.Warn("Body backfill failed ({Acc}/{Role}): {Err}", email, folderRole, ex.Message);
        }
        finally
        {
            if (!runCompleted)
                _missingBodyBackfilled.TryRemove(key, out _);
        }
    }

    /// <summary>
    /// Finds bodies whose HTML mentions one of the listed legacy Korean charset labels and
    /// re-decodes HTML and plain text with TryRepairLatin1MisreadKorean, where null means no repair
    /// applied. Up to 2000 newest rows are examined; the key is released only on an exception.
    /// </summary>
    private async Task RepairLegacyCharsetBodiesAsync(string email, string folderRole, CancellationToken ct)
    {
        var key = $"{email}|{folderRole}";
        if (!_legacyCharsetRepaired.TryAdd(key, 0)) return;

        try
        {
            await using var ctx = _persistence.OpenStoreFor(email).Create();
            var rows = await (from e in ctx.Emails
                              join b in ctx.EmailBodies on e.Id equals b.Id
                              where e.AccountEmail == email
                                 && e.FolderRole == folderRole
                                 && b.HasBodyContent
                                 && b.ImapHtmlBody != null
                                 && (EF.Functions.Like(b.ImapHtmlBody!, "%ks_c_5601%")
                                     || EF.Functions.Like(b.ImapHtmlBody!, "%euc-kr%")
                                     || EF.Functions.Like(b.ImapHtmlBody!, "%cp949%")
                                     || EF.Functions.Like(b.ImapHtmlBody!, "%windows-949%"))
                              orderby e.Timestamp descending
                              select new { Row = e, Body = b })
                             .Take(LegacyCharsetRepairScanRows)
                             .ToListAsync(ct);

            if (rows.Count == 0) return;

            var repairedCount = 0;
            foreach (var item in rows)
            {
                var repairedHtml = MIMEBodyExtractor.TryRepairLatin1MisreadKorean(item.Body.ImapHtmlBody);
                var repairedPlain = MIMEBodyExtractor.TryRepairLatin1MisreadKorean(item.Body.ImapPlainBody);
                // Rows where neither part changed are not touched and do not count.
                if (repairedHtml is null && repairedPlain is null) continue;
                if (repairedHtml is not null) item.Body.ImapHtmlBody = repairedHtml;
                if (repairedPlain is not null) item.Body.ImapPlainBody = repairedPlain;
                // Runs after both body fields are updated, so a recomposed snippet comes from the
                // repaired text.
                item.Row.Subject = RepairSubjectSnippet(item.Row.Subject, item.Body.ImapPlainBody, item.Body.ImapHtmlBody);
                repairedCount++;
            }
            // Nothing is saved when no row changed, and the key is kept.
            if (repairedCount == 0) return;

            await ctx.SaveChangesAsync(ct);
            _log.Info("Legacy charset repair: {N}행 한국어 본문 복구 ({Acc}/{Role}, 후보 {C}행)",
                repairedCount, email, folderRole, rows.Count);
        }
        catch (OperationCanceledException)
        {
            _legacyCharsetRepaired.TryRemove(key, out _);
            throw;
        }
        catch (Exception ex)
        {
            _legacyCharsetRepaired.TryRemove(key, out _);
            _log.Warn("Legacy charset repair failed ({Acc}/{Role}): {Err}", email, folderRole, ex.Message);
        }
    }

    /// <summary>
    /// Stores one message body. With a BodyFetcher and an available BODYSTRUCTURE, the work is
    /// handed to FetchAndPersistAsync; otherwise the full message is downloaded and written here.
    /// It returns without writing when the header row is gone or a body row already exists.
    /// </summary>
    private async Task DownloadOneAsync(string email, string folderRole, IMailFolder folder, UniqueId uid, CancellationToken ct, ImapConnectionGate? gate)
    {
        if (_bodyFetcher is not null)
        {
            string headerId;
            // A short-lived no-tracking context resolves the header Id and is disposed before any
            // IMAP call.
            await using (var idCtx = _persistence.OpenStoreFor(email).Create())
            {
                var header = await idCtx.Emails.AsNoTracking()
                    .FirstOrDefaultAsync(e => e.AccountEmail == email && e.FolderRole == folderRole && e.Uid == (long)uid.Id, ct);
                if (header is null) return;
                if (await idCtx.EmailBodies.AnyAsync(b => b.Id == header.Id, ct)) return;
                headerId = header.Id;
            }

            IList<IMessageSummary> summaries;
            using (await ImapConnectionGate.AcquireOrPassAsync(gate, ImapConnectionGate.DefaultWaitLimit, ct, true))
            {
                // The folder is opened here only when a gate is given; without a gate it is used
                // as it is.
                if (gate is not null && !folder.IsOpen) await folder.OpenAsync(FolderAccess.ReadOnly, ct);
                summaries = await folder.FetchAsync([uid], new FetchRequest(MessageSummaryItems.UniqueId | MessageSummaryItems.BodyStructure), ct);
            }
            var summary = summaries.FirstOrDefault();
            if (summary?.Body is not null)
            {
                // BodyFetcher takes over fetching and saving at background priority, so this
                // method writes nothing itself on this path.
                await _bodyFetcher.FetchAndPersistAsync(headerId, email, folderRole, folder, uid, summary, BodyFetcher.Priority.Background, ct, gate);
                return;
            }
            // Falls through to the full-message download below.
            _log.Warn("BODYSTRUCTURE unavailable UID={Uid} — falling back to full message", uid.Id);
        }

        MimeKit.MimeMessage message;
        using (await ImapConnectionGate.AcquireOrPassAsync(gate, ImapConnectionGate.DefaultWaitLimit, ct, true))
        {
            if (gate is not null && !folder.IsOpen) await folder.OpenAsync(FolderAccess.ReadOnly, ct);
            message = await folder.GetMessageAsync(uid, ct);
        }

        // The header and body checks are repeated after the download, so a body row written by
        // another path in the meantime is not added twice.
        await using var ctx = _persistence.OpenStoreFor(email).Create();
        var existing = await ctx.Emails
            .FirstOrDefaultAsync(e => e.AccountEmail == email && e.FolderRole == folderRole && e.Uid == uid.Id, ct);
        if (existing is null) return;
        if (await ctx.EmailBodies.AnyAsync(b => b.Id == existing.Id, ct)) return;

        // MimeType is text/html whenever an HTML body exists; the attachment count is cast to
        // short.
        var body = new EmailBodyEntity
        {
            Id = existing.Id,
            ImapHtmlBody = message.HtmlBody,
            ImapPlainBody = message.TextBody,
            MimeType = message.HtmlBody is not null ? "text/html" : "text/plain",
            HasBodyContent = true,
            BodyFetchStatus = null,
            HasAttachmentsHint = message.Attachments?.Any() == true,
            AttachmentsCount = (short)(message.Attachments?.Count() ?? 0),
        };
        ctx.EmailBodies.Add(body);

        // A null result leaves the subject as it is.
        var snippetSubject = BodyFetcher.ComposeSubjectWithSnippet(
            existing.Subject,
            message.TextBody,
            message.HtmlBody);
        if (snippetSubject is not null)
            existing.Subject = snippetSubject;

        var attachDir = _paths.AttachmentsDirFor(email);
        if (message.Attachments is not null)
        {
            // OfType<MimePart> skips entries that are not MimePart, such as attached messages, and
            // they get no attachment row.
            foreach (var att in message.Attachments.OfType<MimePart>())
            {
                var entity = new EmailAttachmentEntity
                {
                    BodyId = body.Id,
                    Filename = att.FileName ?? "attachment",
                    MimeType = att.ContentType?.MimeType,
                    ContentID = att.ContentId,
                    IsInline = att.ContentDisposition?.Disposition == "inline",
                };

                using var ms = new MemoryStream();
                // Decodes the transfer encoding into memory; a part with no content yields an
                // empty array and Size 0.
                if (att.Content is not null) await att.Content.DecodeToAsync(ms, ct);
                var data = ms.ToArray();
                entity.Size = data.Length;

                // Only payloads above 1,048,576 bytes go to disk: exactly 1,048,576 stays in the
                // row, while 1,048,577 is written to a file named by the first 16 hex characters
                // of its SHA-256, so identical content maps to the same file.
                if (data.Length > 1 * 1024 * 1024)
                {
                    var fname = $"{Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(data))[..16]}";
                    var filePath = Path.Combine(attachDir, fname);
                    await File.WriteAllBytesAsync(filePath, data, ct);
                    entity.LocalPath = filePath;
                }
                else
                {
                    entity.Data = data;
                }

                ctx.EmailAttachments.Add(entity);
            }
        }

        // One SaveChanges writes the body row, the subject change and all attachment rows
        // together.
        await ctx.SaveChangesAsync(ct);
    }
}
