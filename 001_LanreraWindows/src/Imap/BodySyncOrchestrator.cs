/*
 * Drives body downloads for one folder. SyncRecentBodiesAsync and SyncPriorityBodiesAsync fetch
 * summaries by UID and hand them to SyncAllBodiesAsync, which calls BodyFetcher once per message
 * in order and reports progress to callers and SyncStateManager. _activeSyncs is keyed by account,
 * role and ":bodies"; a call that finds its key already present returns 0 at once.
 * SyncAllHeadersAsync walks the whole UID space in batches and returns only a count.
 */
using System.Collections.Concurrent;
using Lanrera.Windows.Imap.Sync;
using MailKit;
using MailKit.Search;
using Lanrera.Windows.Logger;

namespace Lanrera.Windows.Imap;

public sealed class BodySyncOrchestrator
{
    /// <summary>
    /// BodyStructure feeds BodyFetcher.ExtractAllParts, and Envelope supplies the Message-ID used
    /// as the email id.
    /// </summary>
    private const MessageSummaryItems ListSummaryAndPreview =
        MessageSummaryItems.BodyStructure | MessageSummaryItems.Envelope | MessageSummaryItems.Flags |
        MessageSummaryItems.InternalDate | MessageSummaryItems.Size | MessageSummaryItems.References |
        MessageSummaryItems.UniqueId | MessageSummaryItems.GMailMessageId | MessageSummaryItems.GMailThreadId |
        MessageSummaryItems.GMailLabels;

    private readonly BodyFetcher _bodyFetcher;
    private readonly FetchHelpers _fetcher;
    private readonly ImapOperationLifecycleManager _lifecycle;
    private readonly RuntimeMetricCollector _metrics;
    private readonly ImapLogger _log;
    private readonly SyncStateManager? _syncState;
    /// <summary>
    /// Keys compare case-insensitively, so the same address in different case maps to one entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, Task> _activeSyncs = new(StringComparer.OrdinalIgnoreCase);

    public BodySyncOrchestrator(
        BodyFetcher bodyFetcher,
        FetchHelpers fetcher,
        ImapOperationLifecycleManager lifecycle,
        RuntimeMetricCollector metrics,
        ImapLogger log,
        SyncStateManager? syncState = null)
    {
        _bodyFetcher = bodyFetcher;
        _fetcher = fetcher;
        _lifecycle = lifecycle;
        _metrics = metrics;
        _log = log;
        _syncState = syncState;
    }

    /// <summary>
    /// Returns the number of summaries fetched; the summaries themselves are not kept.
    /// </summary>
    public async Task<int> SyncAllHeadersAsync(
        IMailFolder folder,
        int batchSize = 500,
        Action<int, int>? onProgress = null,
        CancellationToken ct = default)
    {
        if (!folder.IsOpen)
            await folder.OpenAsync(FolderAccess.ReadOnly, ct);

        // UidNext is the next UID to be assigned, so the highest possible existing UID is topUid -
        // 1; a missing UidNext returns 0.
        uint topUid = folder.UidNext?.Id ?? 0;
        if (topUid == 0) return 0;

        int total = folder.Count;
        int fetched = 0;

        for (uint start = 1; start < topUid && !ct.IsCancellationRequested; )
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // With batchSize 500 and UidNext 1201 the ranges are 1–500, 501–1000 and 1001–1200.
            // The progress total is folder.Count, which can differ from the UID span because of
            // gaps.
            uint endUid = Math.Min(start + (uint)batchSize - 1, topUid - 1);
            var range = new UniqueIdRange(new UniqueId(start), new UniqueId(endUid));

            var items = await IMailFolderExtensions.FetchAsync(folder, range, ListSummaryAndPreview, ct);
            sw.Stop();

            fetched += items.Count;
            start = endUid + 1;

            onProgress?.Invoke(fetched, total);
            _metrics.Record(sw.Elapsed, TimeSpan.Zero, sw.Elapsed, items.Count);
        }

        return fetched;
    }

    public async Task<int> SyncAllBodiesAsync(
        string accountEmail,
        string folderRole,
        IMailFolder folder,
        IList<IMessageSummary> summaries,
        BodyFetcher.Priority priority,
        Action<int, int>? onProgress = null,
        CancellationToken ct = default)
    {
        string key = accountEmail + ":" + folderRole + ":bodies";
        if (_activeSyncs.ContainsKey(key))
        {
            _log.Info("BodySync already running: {Key}", key);
            return 0;
        }

        var tcs = new TaskCompletionSource();
        _activeSyncs[key] = tcs.Task;
        int done = 0;
        int total = summaries.Count;
        bool ranToEnd = false;

        // Persist total up front so the account header shows a stable
        // Checking… x/y counter from the moment a task is enqueued.
        _syncState?.UpdateBodySyncProgress(accountEmail, folderRole, total, 0);

        try
        {
            foreach (var summary in summaries)
            {
                if (ct.IsCancellationRequested) break;
                var messageId = summary.Envelope?.MessageId;
                // Messages without a Message-ID are skipped and not counted, so done can end below
                // total. Fetch failures are still counted, because the return value is ignored.
                if (messageId == null) continue;

                // No gate is passed, so the folder must already be open; the Recent and Priority
                // entry points open it.
                await _bodyFetcher.FetchAndPersistAsync(messageId, accountEmail, folderRole, folder, summary.UniqueId, summary, priority, ct);
                done++;

                onProgress?.Invoke(done, total);
                _syncState?.UpdateBodySyncProgress(accountEmail, folderRole, total, done);
            }
            ranToEnd = true;
        }
        finally
        {
            // Runs even on an exception, so the key is always freed for later runs.
            tcs.SetResult();
            _activeSyncs.TryRemove(key, out _);

            // Only mark completed if the sync ran to the end — a cancelled run
            // (priority preemption, app shutdown, refresh restart) would
            // otherwise cache a truncated total and prevent the next run
            // from re-discovering the missing UIDs.
            if (ranToEnd && !ct.IsCancellationRequested)
                _syncState?.MarkBodySyncCompleted(accountEmail, folderRole);
        }

        _log.Info("SyncAllBodies done: {Email}/{Role} {N} msgs", accountEmail, folderRole, done);
        return done;
    }

    public async Task<int> SyncRecentBodiesAsync(
        string accountEmail,
        string folderRole,
        IMailFolder folder,
        int recentCount = 50,
        CancellationToken ct = default)
    {
        if (!folder.IsOpen)
            await folder.OpenAsync(FolderAccess.ReadOnly, ct);

        uint topUid = folder.UidNext?.Id ?? 0;
        // A UidNext of 1 or less means the folder has no messages.
        if (topUid <= 1) return 0;

        // With UidNext 201 and recentCount 50 the range is 151–200; with UidNext 30, 30 - 50 is
        // negative, so the start clamps to 1 and the range is 1–29.
        var range = new UniqueIdRange(new UniqueId((uint)Math.Max(1, topUid - recentCount)), new UniqueId(topUid - 1));
        var summaries = await IMailFolderExtensions.FetchAsync(folder, range, ListSummaryAndPreview, ct);

        return await SyncAllBodiesAsync(accountEmail, folderRole, folder, summaries, BodyFetcher.Priority.Background, ct: ct);
    }

    public async Task<int> SyncPriorityBodiesAsync(
        string accountEmail,
        string folderRole,
        IMailFolder folder,
        IList<UniqueId> uids,
        CancellationToken ct = default)
    {
        // An empty list returns 0 without opening the folder.
        if (uids.Count == 0) return 0;

        if (!folder.IsOpen)
            await folder.OpenAsync(FolderAccess.ReadOnly, ct);

        var summaries = await IMailFolderExtensions.FetchAsync(folder, uids, ListSummaryAndPreview, ct);

        // Foreground, so attachment bytes are downloaded as well.
        return await SyncAllBodiesAsync(accountEmail, folderRole, folder, summaries, BodyFetcher.Priority.Foreground, ct: ct);
    }

    public async Task StartBodySyncAndPrepareIdleAsync(
        string accountEmail,
        string folderRole,
        IMailFolder folder,
        CancellationToken ct = default)
    {
        // Runs only the recent body sync, with its default of 50 messages.
        await SyncRecentBodiesAsync(accountEmail, folderRole, folder, ct: ct);
    }
}
