/*
 * Runs one header fetch job against an IMAP folder. Under the connection gate it opens the folder
 * read-only if needed and fetches summaries for the job's UID range. It then saves them, moves the
 * stored last UID forward and hands the fetched UIDs to an optional body hook. RunAsync wraps
 * RunOnceAsync and retries the whole job after a growing delay when the error policy classes the
 * failure as transient or rate-limited. Headers are persisted before the last UID is updated, so
 * the mark only moves once the headers are stored.
 */
using MailKit;
using Lanrera.Windows.Logger;

namespace Lanrera.Windows.Imap.Sync;

/// <summary>
/// 헤더 증분 작업(<see cref="HeaderFetchJob"/>) 실행기 — UID 범위의 헤더를 받아 저장하고, 마지막 UID 를
/// 전진시키고, 새 UID 를 본문 훅에 넘긴다. 일시 오류는 작업의 Attempt 를 올려 다시 시도한다.
/// </summary>
public sealed class HeaderSyncWorkPool
{
    /// <summary>헤더 저장 뒤 새 UID 의 본문을 받게 하는 훅.</summary>
    public delegate Task BodyDownloadHookDelegate(string email, string folderRole, IMailFolder folder,
        IReadOnlyList<UniqueId> uids, CancellationToken ct);

    /// <summary>
    /// Counts every run, the first included. For a job entering with Attempt 0, failures on runs 0
    /// and 1 may be retried, and a failure on run 2 propagates because 2 + 1 &lt; 3 is false.
    /// </summary>
    private const int MaxAttempts = 3;

    /// <summary>
    /// Sent together with FetchHeaders in one FetchRequest, so a single fetch returns these summary
    /// items and the extra header fields.
    /// </summary>
    private static readonly MessageSummaryItems FetchItems =
        MessageSummaryItems.UniqueId | MessageSummaryItems.Envelope | MessageSummaryItems.Flags
        | MessageSummaryItems.InternalDate | MessageSummaryItems.BodyStructure | MessageSummaryItems.References
        | MessageSummaryItems.GMailMessageId | MessageSummaryItems.GMailThreadId | MessageSummaryItems.GMailLabels;

    private static readonly string[] FetchHeaders =
        ["X-Lanrera-Client-ID", "List-Unsubscribe", "List-Unsubscribe-Post", "Authentication-Results"];

    private readonly IMAPStorageManager _storage;
    private readonly SyncStateManager _syncState;
    private readonly ImapLogger _log;

    public HeaderSyncWorkPool(IMAPStorageManager storage, SyncStateManager syncState, ImapLogger log)
    {
        _storage = storage;
        _syncState = syncState;
        _log = log;
    }

    /// <summary>작업 하나를 실행하고 저장한 헤더 수를 돌려준다.</summary>
    public async Task<int> RunAsync(HeaderFetchJob job)
    {
        while (true)
        {
            try
            {
                return await RunOnceAsync(job);
            }
            catch (Exception ex) when (job.Attempt + 1 < MaxAttempts
                                       && !job.Ct.IsCancellationRequested
                                       && ex.GetImapPolicy() is IMAPErrorPolicy.Transient or IMAPErrorPolicy.RateLimited)
            {
                // Reached only when the filter passes: tries remain, the job's token is not
                // cancelled, and the error is Transient or RateLimited. Any other exception
                // propagates to the caller unchanged.
                _log.Warn("[HeaderPool] {Email}/{Role} 헤더 작업 일시 실패 — 재시도 {Attempt}/{Max} code={Code}",
                    job.Email, job.FolderRole, job.Attempt + 1, MaxAttempts, SyncStateManager.FailureCodeOf(ex));
                // Backoff doubles per attempt: 2 << 0 waits 2 s after the first failure and 2 << 1
                // waits 4 s after the second. Cancellation during the wait throws out of the loop,
                // because it happens inside the catch block.
                await Task.Delay(TimeSpan.FromSeconds(2 << job.Attempt), job.Ct);
                // The retry runs on a copy whose Attempt is one higher, made with a record `with`
                // expression.
                job = job with { Attempt = job.Attempt + 1 };
            }
        }
    }

    private async Task<int> RunOnceAsync(HeaderFetchJob job)
    {
        IList<IMessageSummary> summaries;
        // The gate's scope ends after the fetch, so storing, the last-UID update and the body hook
        // all run without it.
        using (await ImapConnectionGate.AcquireOrPassAsync(job.Gate, ImapConnectionGate.DefaultWaitLimit, job.Ct))
        {
            // A folder that is already open is reused in whatever mode it has; otherwise read-only
            // access is enough for fetching.
            if (!job.Folder.IsOpen)
                await job.Folder.OpenAsync(FolderAccess.ReadOnly, job.Ct);
            // With no EndUid the range is open-ended, e.g. StartUid 101 and EndUid null covers 101
            // up to UniqueId.MaxValue.
            var range = new UniqueIdRange(new UniqueId(job.StartUid), job.EndUid is { } end ? new UniqueId(end) : UniqueId.MaxValue);
            summaries = await job.Folder.FetchAsync(range, new FetchRequest(FetchItems, FetchHeaders), job.Ct);
        }
        // An empty result stores nothing and leaves the last UID untouched.
        if (summaries.Count == 0) return 0;

        await _storage.PersistEmailChunkAsync(summaries, job.Folder.FullName, job.FolderRole, job.Email,
            IMAPStorageManager.DeriveSpecialFolderType(job.FolderRole), job.Ct);
        // The highest fetched UID becomes the new mark, not EndUid. UpdateLastUidAsync ignores it
        // when it is not above the stored value.
        var maxUid = summaries.Max(s => s.UniqueId.Id);
        await _syncState.UpdateLastUidAsync(job.Email, job.FolderRole, maxUid, job.Ct);
        _log.Info("[HeaderPool] {Email}/{Role} 헤더 {N}통 저장 (UID ≤ {Max})", job.Email, job.FolderRole, summaries.Count, maxUid);

        if (job.BodyHook != null)
        {
            // Hook failures other than cancellation are logged and swallowed, so the header count
            // is still returned. Cancellation propagates even though the headers and last UID are
            // already saved.
            try { await job.BodyHook(job.Email, job.FolderRole, job.Folder, summaries.Select(s => s.UniqueId).ToList(), job.Ct); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _log.Warn("[HeaderPool] {Email}/{Role} 본문 훅 실패 — 헤더는 저장됨 code={Code}",
                    job.Email, job.FolderRole, SyncStateManager.FailureCodeOf(ex));
            }
        }
        return summaries.Count;
    }
}
