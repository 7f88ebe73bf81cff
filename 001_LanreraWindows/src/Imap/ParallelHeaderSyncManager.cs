/*
 * Runs the first header download for one mail account in parallel, then fills in message bodies in
 * the background. StartParallelSyncAsync uses one connection to find the mailboxes by their
 * special-use attributes and check UIDVALIDITY. It then splits each folder's unseen UID span into
 * 500-UID chunks on one unbounded channel, and closes the channel before three WorkerLoopAsync
 * tasks start reading it. Each worker has its own connection; it stores the fetched summaries,
 * reports each finished chunk to a shared HeaderChunkCursor and adds the fetched UIDs to a shared
 * per-folder dictionary. After every worker ends, each role is marked complete and
 * BackfillBodiesAsync starts without being awaited; it downloads bodies for those UIDs and then
 * runs DrainMissingBodiesAsync. A per-email task map stops a second run for the same account from
 * starting while one is still in progress.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using MailKit;
using MailKit.Net.Imap;
using MimeKit;
using Lanrera.Windows.AppStatus.Sensors;
using Lanrera.Windows.Core;
using Lanrera.Windows.Imap.Sync;
using Lanrera.Windows.ViewModels;
using ImapLog = Lanrera.Windows.Logger.ImapLogger;

namespace Lanrera.Windows.Imap
{
    /// <summary>
    /// 첫 동기화 전용 병렬 헤더 파이프라인.
    /// 폴더별 헤더 청크를 Channel 1개 + Worker 3개로 처리하고, 끝나면 본문 백필을 백그라운드로 돌린다.
    /// </summary>
    public sealed class ParallelHeaderSyncManager
    {
        /// <summary>
        /// Folder roles recognised during discovery. MarkAllFoldersCompletedOnFailure walks every
        /// value here, so a new member also gets a failure completion mark.
        /// </summary>
        public enum FolderType
        {
            AllMail,
            Inbox,
            Sent,
            Drafts,
            Trash,
            Spam
        }

        /// <summary>
        /// One unit of work on the channel: an inclusive UID range StartUid..EndUid inside one
        /// folder. Type selects the role string and FolderPath selects the mailbox the worker
        /// opens.
        /// </summary>
        private sealed record Chunk(
            string Email,
            FolderType Type,
            string FolderPath,
            uint StartUid,
            uint EndUid
        );

        private readonly LanreraImapClientFactory _factory;
        private readonly IMAPSessionManager _sessions;
        private readonly SpecialFolderPathResolver _resolver;
        private readonly IMAPStorageManager _storage;
        private readonly SyncStateManager _syncState;
        private readonly BodyBatchDownloader _bodyDownloader;
        private readonly EventBus _bus;
        private readonly ImapLog _log;

        /// <summary>
        /// The number of header workers, and also the partition count and semaphore width for body
        /// downloads. At most this many backfill or drain connections are open at once.
        /// </summary>
        private const int SessionPoolSize = 3;

        /// <summary>본문 드레인 라운드 상한.</summary>
        private const int MaxDrainRounds = 8;

        /// <summary>드레인이 폴더당 한 라운드에 가져올 결손 UID 상한.</summary>
        private const int DrainScanLimit = 10000;

        /// <summary>
        /// The width of each UID range. For example, the unseen span 1201..2450 becomes 1201-1700,
        /// 1701-2200 and 2201-2450.
        /// </summary>
        private const int ChunkSize = 500;

        /// <summary>
        /// Maps an email, compared case-insensitively, to the task of its running sync. An entry
        /// exists only while StartParallelSyncAsync is between its TryAdd and its finally block.
        /// </summary>
        private readonly ConcurrentDictionary<string, Task> _activeSyncs =
            new(StringComparer.OrdinalIgnoreCase);

        public ParallelHeaderSyncManager(LanreraImapClientFactory factory,
                                         IMAPSessionManager sessions,
                                         SpecialFolderPathResolver resolver,
                                         IMAPStorageManager storage,
                                         SyncStateManager syncState,
                                         BodyBatchDownloader bodyDownloader,
                                         EventBus bus,
                                         ImapLog log)
        {
            _factory = factory;
            _sessions = sessions;
            _resolver = resolver;
            _storage = storage;
            _syncState = syncState;
            _bodyDownloader = bodyDownloader;
            _bus = bus;
            _log = log;
        }

        public async Task<(bool Ok, int TotalHeaders)> StartParallelSyncAsync(
            string email,
            string host,
            int port,
            Action<int, int>? onProgress = null,
            CancellationToken ct = default)
        {
            // Fast check without allocating. The TryAdd below is what actually settles a race
            // between two callers.
            if (_activeSyncs.ContainsKey(email))
            {
                _log.Info("ParallelSync already running for {Email}", email);
                return (false, 0);
            }

            // The map stores this task, and the finally block completes it. Other code holding the
            // entry can therefore await the end of the current run.
            var tcs = new TaskCompletionSource();
            // If another call added the email between ContainsKey and here, TryAdd fails. This
            // call then returns without entering the try, so it never removes the other call's
            // entry.
            if (!_activeSyncs.TryAdd(email, tcs.Task))
            {
                _log.Info("ParallelSync already running for {Email} (race)", email);
                return (false, 0);
            }

            try
            {
                var sw = System.Diagnostics.Stopwatch.StartNew();
                _log.Info("ParallelSync start: {Email}", email);

                // ── 1. Primary 세션: 폴더 매핑 + UIDVALIDITY 가드 ──
                using var primary = await _factory.ConnectAsync(email, host, port, ct);
                // Lists the top level and one level below, and returns one pair per mappable
                // folder. An Inbox entry is always present because of the fallback.
                var folders = await DiscoverFoldersAsync(primary, ct);

                // Discovery adds an Inbox entry whenever none was mapped, so this branch is
                // reached only if that fallback is somehow empty. It still marks every role
                // complete so progress tracking does not wait forever.
                if (folders.Count == 0)
                {
                    _log.Warn("ParallelSync: no folders for {Email}", email);
                    MarkAllFoldersCompletedOnFailure(email, "no_folders");
                    return (false, 0);
                }

                // 발견한 폴더의 역할을 저장소에 기록한다.
                NoteDiscoveredRoles(_storage, email, folders);

                // 역할별 UIDVALIDITY 가드를 먼저 검증한다.
                foreach (var (type, folder) in folders)
                {
                    // Sent and Drafts map to null and skip the guard. All Mail is checked under
                    // the Inbox scope.
                    var uidvScope = MapUidValidityScope(type);
                    if (uidvScope == null) continue;
                    if (!folder.IsOpen)
                        await folder.OpenAsync(FolderAccess.ReadOnly, ct);
                    // Runs for every guarded folder before any chunk is queued. An exception from
                    // the guard reaches the outer catch before any header is fetched.
                    await UidValidityGuard.CheckAsync(email, MapRole(type), uidvScope.Value,
                        folder.UidValidity, ct);
                }

                // ── 2. Channel: 청크 카탈로그 등록 후 워커가 UID 범위만 FETCH ──
                var queue = Channel.CreateUnbounded<Chunk>();
                // Shared by every worker. Each chunk's start UID is registered here at enqueue
                // time, which lets the cursor tell which lower chunks are still outstanding when a
                // later one finishes.
                var chunkCursor = new HeaderChunkCursor();
                foreach (var (type, folder) in folders)
                {
                    if (!folder.IsOpen) await folder.OpenAsync(FolderAccess.ReadOnly, ct);

                    var role = MapRole(type);
                    // The stored last UID is cast to uint because IMAP UIDs are 32-bit.
                    var lastUid = (uint)await _syncState.GetLastUidAsync(email, role, ct);
                    // A folder that reports no UIDNEXT gives 0 here. The check below then treats
                    // it as having nothing new.
                    var uidNext = folder.UidNext?.Id ?? 0;
                    var uidNextU = (uint)uidNext;

                    // Nothing unseen when UIDNEXT is at most one past the stored last UID. For
                    // example, last UID 1200 with UIDNEXT 1201 skips the folder, while UIDNEXT
                    // 1500 queues 1201..1499.
                    if (uidNextU <= lastUid + 1)
                    {
                        _syncState.MarkHeaderSyncCompleted(email, role);
                        _bus.Publish(new SyncStatusUpdated(email, SyncPhase.Completed, 1.0));
                        continue;
                    }

                    _syncState.UpdateHeaderSyncProgress(email, role, scanningOlder: true);
                    // Queues only the range above what earlier syncs already stored; older UIDs
                    // are not requested again.
                    EnqueueChunks(queue.Writer, chunkCursor, email, type, folder.FullName, lastUid + 1, uidNextU - 1);
                }

                // Completing the writer before the workers start means each ReadAllAsync loop ends
                // once the queue is empty. Without this, the workers would wait forever.
                queue.Writer.Complete();

                // ── 3. Worker 3개: 독립 IMAP 세션, 병렬 FETCH ──
                var synced = new ConcurrentDictionary<string, FolderUids>(StringComparer.Ordinal);
                // Keeps only the first failure code per role, because TryAdd ignores later
                // failures for the same role.
                var chunkFailures = new ConcurrentDictionary<string, string>(StringComparer.Ordinal);
                int totalHeaders = 0;

                var workers = new List<Task<int>>();
                for (int i = 0; i < SessionPoolSize; i++)
                {
                    int workerId = i + 1;
                    workers.Add(Task.Run(async () =>
                        await WorkerLoopAsync(workerId, email, host, port,
                            queue.Reader, synced, chunkFailures, chunkCursor, onProgress, ct), ct));
                }

                // WhenAll waits for every worker, even if one throws. A fatal worker error then
                // surfaces here and goes to the outer catch, after the other workers have drained
                // the queue.
                var results = await Task.WhenAll(workers);
                totalHeaders = results.Sum();

                // 실패한 청크가 있던 역할은 실패 코드와 함께 완료 처리한다.
                foreach (var (type, _) in folders)
                {
                    var role = MapRole(type);
                    if (chunkFailures.TryGetValue(role, out var failCode))
                        _log.Warn("ParallelSync 커서를 실패한 청크 앞에 둠 — 다음 동기화가 다시 읽는다 role={Role} code={Code}",
                            role, failCode);
                    _syncState.MarkHeaderSyncCompleted(email, role,
                        chunkFailures.TryGetValue(role, out var code) ? code : null);
                    _bus.Publish(new SyncStatusUpdated(email, SyncPhase.Completed, 1.0));
                }

                _bus.Publish(new InitialImapSyncCompleted(email));

                // 텔레메트리는 흐름에 영향이 없다 — 실패해도 파이프라인은 계속된다.
                try
                {
                    IMAPSyncSensor.Shared.NotifyHeaderSyncCompleted();
                }
                catch (Exception ex)
                {
                    _log.Debug("헤더 완료 텔레메트리 실패 — 동기화 흐름에 영향 없음 code={Code}",
                        ex.GetType().Name);
                }

                sw.Stop();
                _log.Info("ParallelSync done: {Email} {N} headers in {Sec}s",
                    email, totalHeaders, (int)sw.Elapsed.TotalSeconds);

                // 본문 백필은 백그라운드로 돌린다.
                var folderPaths = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var (type, folder) in folders)
                    folderPaths[MapRole(type)] = folder.FullName;

                // Started without awaiting, so the header result returns at once. The backfill
                // catches its own exceptions, and the same token still cancels it after this
                // method returns.
                _ = Task.Run(() => BackfillBodiesAsync(email, host, port, synced, folderPaths, ct), ct);

                return (true, totalHeaders);
            }
            catch (Exception ex)
            {
                _log.Error(ex, "ParallelSync failed for {Email}", email);
                // Notification and rethrow are decided separately. A missing app password stays
                // silent, and reauth or permanent failures are rethrown after the bookkeeping
                // below.
                var (notify, rethrow) = InitialSyncFailureRoute(ex);
                if (notify)
                {
                    try
                    {
                        IMAPSyncSensor.Shared.NotifyInitialSyncFailed();
                    }
                    catch (Exception tex)
                    {
                        _log.Debug("초기 동기화 실패 텔레메트리 실패 — 동기화 흐름에 영향 없음 code={Code}",
                            tex.GetType().Name);
                    }
                }
                else
                {
                    _log.Info("ParallelSync 실패 — 끊김 알림 생략 · 사유=app_password_missing(다시 연결 필요로 이미 표시) for {Email}",
                        email);
                }
                // Marks every role complete with a failure code that starts with "initial_sync:".
                // The UI leaves the syncing state even when the exception is swallowed.
                MarkAllFoldersCompletedOnFailure(email, "initial_sync:" + SyncStateManager.FailureCodeOf(ex));
                // 재인증 · 영구 실패는 호출자에게 다시 던지고, 그 밖의 실패는 삼킨다.
                if (rethrow) throw;
                return (false, 0);
            }
            finally
            {
                // Runs for every path that passed TryAdd, including a rethrow. Anything awaiting
                // the stored task is released before the map entry is removed.
                tcs.SetResult();
                _activeSyncs.TryRemove(email, out _);
            }
        }

        private async Task<int> WorkerLoopAsync(
            int workerId,
            string email,
            string host,
            int port,
            ChannelReader<Chunk> reader,
            ConcurrentDictionary<string, FolderUids> synced,
            ConcurrentDictionary<string, string> chunkFailures,
            HeaderChunkCursor chunkCursor,
            Action<int, int>? onProgress,
            CancellationToken ct)
        {
            // Takes a per-account worker slot before opening its connection. The finally block
            // releases it even if connecting fails.
            await _sessions.AcquireWorkerSlotAsync(email, ct);
            int fetched = 0;
            ImapClient? client = null;

            try
            {
                // Each worker uses its own connection, because one IMAP connection can have only
                // one selected folder.
                client = await _factory.ConnectAsync(email, host, port, ct);
                string? currentFolder = null;
                IMailFolder? folder = null;

                // Chunks are queued folder by folder, so a worker usually reads several chunks in
                // a row from the same folder. Three workers share one queue, so neighbouring
                // chunks of one folder can run on different connections at once.
                await foreach (var chunk in reader.ReadAllAsync(ct))
                {
                    try
                    {
                        // Reopens the folder only when the path changes, and closes the previous
                        // one without expunge. A close failure is ignored because the next open
                        // selects the new folder anyway.
                        if (currentFolder != chunk.FolderPath)
                        {
                            if (folder?.IsOpen == true)
                            {
                                try { await folder.CloseAsync(expunge: false, ct); }
                                catch (Exception elp) { _log.Debug("Worker {Id} 앞 폴더 닫기 실패 — 무시(다음 폴더를 연다) code={Code}", workerId, elp.GetType().Name); }
                            }

                            folder = client.GetFolder(chunk.FolderPath);
                            await folder.OpenAsync(FolderAccess.ReadOnly, ct);
                            currentFolder = chunk.FolderPath;
                            _log.Debug("Worker {Id} switched folder: {Path}", workerId, FolderForLog(chunk.FolderPath));
                        }

                        var uidRange = new UniqueIdRange(
                            new UniqueId(chunk.StartUid),
                            new UniqueId(chunk.EndUid));

                        var fetchItems = MessageSummaryItems.UniqueId
                                       | MessageSummaryItems.Envelope
                                       | MessageSummaryItems.Flags
                                       | MessageSummaryItems.InternalDate
                                       | MessageSummaryItems.BodyStructure
                                       | MessageSummaryItems.References
                                       | MessageSummaryItems.GMailMessageId
                                       | MessageSummaryItems.GMailThreadId
                                       | MessageSummaryItems.GMailLabels;
                        // Besides the summary items, asks for these four header fields by name, so
                        // stored rows have them without downloading bodies.
                        var fetchReq = new FetchRequest(fetchItems, new[]
                        {
                            "X-Lanrera-Client-ID",
                            "List-Unsubscribe",
                            "List-Unsubscribe-Post",
                            "Authentication-Results"
                        });

                        var summaries = await folder.FetchAsync(uidRange, fetchReq, ct);

                        var role = MapRole(chunk.Type);
                        // Stays -1 when the range held no messages, for example when all its UIDs
                        // were deleted. The chunk is still reported complete, so an empty range
                        // can let the cursor move past it.
                        long chunkMax = -1;
                        if (summaries.Count > 0)
                        {
                            var specialType = IMAPStorageManager.DeriveSpecialFolderType(role);
                            await _storage.PersistEmailChunkAsync(
                                summaries, chunk.FolderPath, role, email, specialType, ct);

                            chunkMax = summaries.Max(s => (long)s.UniqueId.Id);
                            fetched += summaries.Count;
                            // Reports this worker's own running count in both arguments, not the
                            // total across all workers.
                            onProgress?.Invoke(fetched, fetched);

                            // 받은 UID를 폴더별로 모아 본문 백필에 넘긴다
                            var uidQueue = synced.GetOrAdd(chunk.FolderPath, path =>
                                new FolderUids(role, new ConcurrentQueue<UniqueId>()));
                            foreach (var s in summaries) uidQueue.Uids.Enqueue(s.UniqueId);
                        }

                        // 후행 최댓값 커서 — 가장 낮은 아직 미완인 청크 앞까지만 전진한다
                        var advanced = chunkCursor.Complete(role, chunk.StartUid, chunkMax);
                        if (advanced != null)
                            await _syncState.UpdateLastUidAsync(email, role, (long)advanced.Value, CancellationToken.None);
                    }
                    catch (Exception ex) when (ex.GetImapPolicy() == IMAPErrorPolicy.Transient
                                            || ex.GetImapPolicy() == IMAPErrorPolicy.RateLimited)
                    {
                        // 청크 폴백: 실패한 청크만 건너뛰고 파이프라인을 유지
                        _log.Warn("Worker {Id} chunk failed (will continue) role={Role} uids={Start}-{End} code={Code}: {Err}",
                            workerId, MapRole(chunk.Type), chunk.StartUid, chunk.EndUid,
                            SyncStateManager.FailureCodeOf(ex), ex.Message);
                        chunkFailures.TryAdd(MapRole(chunk.Type), "chunk:" + SyncStateManager.FailureCodeOf(ex));
                        // The worker pauses before its next chunk and replaces a session the server
                        // dropped, so a throttled or dead connection does not fail the rest of the queue.
                        await Task.Delay(TimeSpan.FromSeconds(2), ct);
                        // After a dropped connection, a new one is opened. Clearing currentFolder
                        // forces the next chunk to reopen its folder on the new connection.
                        if (!client.IsConnected)
                        {
                            client.Dispose();
                            client = await _factory.ConnectAsync(email, host, port, ct);
                            currentFolder = null;
                        }
                    }
                    catch (Exception ex)
                    {
                        _log.Error(ex, "Worker {Id} chunk fatal role={Role} uids={Start}-{End}",
                            workerId, MapRole(chunk.Type), chunk.StartUid, chunk.EndUid);
                        throw; // Permanent / UIDVALIDITY 등은 워커 중단
                    }
                }
            }
            finally
            {
                client?.Dispose();
                _sessions.ReleaseWorkerSlot(email);
            }

            if (fetched > 0)
                _log.Info("Worker {Id} done: {N} headers ({Email})", workerId, fetched, email);
            else
                _log.Debug("Worker {Id} done: 0 headers ({Email})", workerId, email);

            return fetched;
        }

        /// <summary>
        /// Runs after the headers are stored. It splits each folder's collected UIDs across pooled
        /// connections to fetch bodies, then drains whatever the store still reports as missing.
        /// </summary>
        private async Task BackfillBodiesAsync(
            string email,
            string host,
            int port,
            ConcurrentDictionary<string, FolderUids> synced,
            IReadOnlyDictionary<string, string> folderPaths,
            CancellationToken ct)
        {
            // 본문 복구가 도는 동안 진행 신호를 켜 둔다.
            _syncState.SetBodyRecoveryActive(email, true);
            try
            {
                var sw = System.Diagnostics.Stopwatch.StartNew();
                var chunkWork = new List<(string FolderPath, string Role, List<UniqueId> Uids)>();
                // Each folder's UIDs are dealt round-robin into up to three lists. For example,
                // seven UIDs give [0,3,6], [1,4] and [2,5] by index, while two UIDs give only two
                // lists of one.
                foreach (var (folderPath, fu) in synced)
                {
                    // Takes a snapshot of the queue as a list so the index-based split works.
                    var uids = fu.Uids.ToList();
                    if (uids.Count == 0) continue;

                    int partitions = Math.Min(SessionPoolSize, uids.Count);
                    for (int p = 0; p < partitions; p++)
                    {
                        var part = uids.Where((_, idx) => idx % partitions == p).ToList();
                        if (part.Count > 0) chunkWork.Add((folderPath, fu.Role, part));
                    }
                }

                _log.Info("Body backfill 대상: {Folders} (총 {Total} UID / {N}폴더)",
                    string.Join(" · ", synced.Values
                        .GroupBy(fu => fu.Role)
                        .OrderByDescending(g => g.Sum(fu => fu.Uids.Count))
                        .Select(g => $"{g.Key}={g.Sum(fu => fu.Uids.Count)}")),
                    synced.Values.Sum(fu => fu.Uids.Count),
                    synced.Count);

                int total = 0;
                // Caps open body connections at SessionPoolSize, and is passed on to the drain so
                // both phases share one limit.
                using var gate = new SemaphoreSlim(SessionPoolSize);
                // This Select is lazy. Its tasks start only when WhenAll below enumerates it, and
                // each one waits on the gate before connecting.
                var chunkTasks = chunkWork.Select(async wi =>
                {
                    await gate.WaitAsync(ct);
                    try
                    {
                        using var client = await _factory.ConnectAsync(email, host, port, ct);
                        var folder = client.GetFolder(wi.FolderPath);
                        await folder.OpenAsync(FolderAccess.ReadOnly, ct);
                        await _bodyDownloader.DownloadAsync(email, client, wi.Role, folder,
                            wi.Uids, ct);
                        // Counts the UIDs in each part whose download did not throw; it does not
                        // count bodies actually stored.
                        Interlocked.Add(ref total, wi.Uids.Count);
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested)
                    {
                        // 취소는 세션 종료 경로다 — 장애로 기록하지 않는다.
                        _log.Debug("Body backfill chunk 취소 — 세션이 끝났다 role={Role} uids={N}(다음 시작의 드레인이 잇는다)",
                            wi.Role, wi.Uids.Count);
                    }
                    catch (Exception ex)
                    {
                        _log.Warn("Body backfill chunk failed ({Path}) role={Role} uids={N}: {Err}",
                            FolderForLog(wi.FolderPath), wi.Role, wi.Uids.Count, ex.Message);
                    }
                    finally { gate.Release(); }
                });
                if (chunkWork.Count > 0)
                    await Task.WhenAll(chunkTasks);
                var drained = total;

                // 백필 뒤에 DB 기준으로 남은 본문 결손을 드레인한다.
                total = drained + await DrainMissingBodiesAsync(email, host, port, synced, folderPaths, gate, ct);
                sw.Stop();
                _log.Info("Body backfill complete: {Email} {N} msgs in {Sec}s",
                    email, total, (int)sw.Elapsed.TotalSeconds);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // 종료 · 재연결 경로의 정상 도달점이다.
                _log.Info("Body backfill 취소 — 세션이 끝났다({Email} · 다음 시작의 드레인이 잇는다)", email);
            }
            catch (Exception ex)
            {
                _log.Warn("Body backfill error for {Email}: {Err}", email, ex.Message);
            }
            finally
            {
                // Always clears the recovery flag and triggers the completion recheck, whether the
                // backfill finished, was cancelled or failed.
                _syncState.SetBodyRecoveryActive(email, false);
                _syncState.RecheckAllBodiesCompleted();
            }
        }

        /// <summary>
        /// DB에서 본문이 빠진 UID를 역할별로 조회해 IMAP으로 보강한다.
        /// 결손이 사라지거나, 한 라운드에서 줄지 않거나, 라운드 상한에 닿을 때까지 라운드를 이어 간다.
        /// </summary>
        private async Task<int> DrainMissingBodiesAsync(
            string email,
            string host,
            int port,
            ConcurrentDictionary<string, FolderUids> synced,
            IReadOnlyDictionary<string, string> folderPaths,
            SemaphoreSlim gate,
            CancellationToken ct)
        {
            // role → 현재 폴더 경로: folderPaths(전체 폴더)에 synced(이번 동기화 실적)를 덮는다.
            var pathByRole = new Dictionary<string, string>(folderPaths, StringComparer.OrdinalIgnoreCase);
            foreach (var (path, fu) in synced) pathByRole[fu.Role] = path;

            int drained = 0;
            // 드레인은 폴더당 스캔 상한에 닿았거나 이전 라운드보다 결손이 줄었을 때만 이어 돈다.
            int previousRemaining = -1;
            // Each round asks the store again for missing bodies per role, up to DrainScanLimit
            // per role, and downloads them in up to three parts per role.
            for (int round = 1; round <= MaxDrainRounds && !ct.IsCancellationRequested; round++)
            {
                var work = new List<(string FolderPath, string Role, List<UniqueId> Uids)>();
                int remaining = 0;
                foreach (var (role, folderPath) in pathByRole)
                {
                    var missing = await _bodyDownloader.ResolveMissingBodyUidsAsync(
                        email, role, DrainScanLimit, ct);
                    if (missing.Count == 0) continue;

                    remaining += missing.Count;
                    int partitions = Math.Min(SessionPoolSize, missing.Count);
                    for (int p = 0; p < partitions; p++)
                    {
                        var part = missing.Where((_, idx) => idx % partitions == p).ToList();
                        if (part.Count > 0) work.Add((folderPath, role, part));
                    }
                }
                // Nothing missing in any role ends the drain early with the count so far.
                if (work.Count == 0) return drained;

                // 스캔 상한에 닿은 라운드는 줄지 않은 것으로 보지 않는다.
                bool scanCapHit = remaining >= DrainScanLimit;
                // Stops when a later round found at least as many missing bodies as the previous
                // recorded one. For example, 400 then 400 stops in round 2, while 400 then 120
                // continues.
                if (!scanCapHit && remaining >= previousRemaining && previousRemaining >= 0)
                {
                    _log.Warn("Body drain 중단: {Email} 잔여 {N}건이 라운드 {Round} 에서 줄지 않음(서버 미제공 추정)",
                        email, remaining, round);
                    return drained;
                }
                if (!scanCapHit) previousRemaining = remaining;
                _log.Info("Body drain 라운드 {Round}: {Email} 결손 {N}건 재시도", round, email, remaining);

                int roundTotal = 0;
                // Uses the same gate as the backfill, so at most SessionPoolSize connections are
                // open at once. Every part opens and closes its own connection.
                await Task.WhenAll(work.Select(async wi =>
                {
                    await gate.WaitAsync(ct);
                    try
                    {
                        using var client = await _factory.ConnectAsync(email, host, port, ct);
                        var folder = client.GetFolder(wi.FolderPath);
                        await folder.OpenAsync(FolderAccess.ReadOnly, ct);
                        await _bodyDownloader.DownloadAsync(email, client, wi.Role, folder,
                            wi.Uids, ct);
                        Interlocked.Add(ref roundTotal, wi.Uids.Count);
                    }
                    catch (Exception ex)
                    {
                        _log.Warn("Body drain chunk failed ({Path}) role={Role} uids={N}: {Err}",
                            FolderForLog(wi.FolderPath), wi.Role, wi.Uids.Count, ex.Message);
                    }
                    finally { gate.Release(); }
                }));
                drained += roundTotal;
            }
            // Reached only after all eight rounds ran without reaching zero or stalling.
            _log.Warn("Body drain 라운드 상한 {Max} 소진: {Email}", MaxDrainRounds, email);
            return drained;
        }

        /// <summary>
        /// Converts a folder type to the role string used as the key in sync state, storage and
        /// logs. Drafts uses the singular "draft".
        /// </summary>
        private static string MapRole(FolderType type) => type switch
        {
            FolderType.AllMail => "all_mail",
            FolderType.Inbox => "inbox",
            FolderType.Sent => "sent",
            FolderType.Drafts => "draft",
            FolderType.Trash => "trash",
            FolderType.Spam => "spam",
            _ => type.ToString().ToLowerInvariant()
        };

        /// <summary>폴더 역할 → UIDVALIDITY 스코프. 전체 메일함은 받은편지함 스코프로 본다.</summary>
        private static UidValidityGuard.FolderScope? MapUidValidityScope(FolderType type) => type switch
        {
            FolderType.AllMail => UidValidityGuard.FolderScope.Inbox,
            FolderType.Inbox => UidValidityGuard.FolderScope.Inbox,
            FolderType.Trash => UidValidityGuard.FolderScope.Trash,
            FolderType.Spam => UidValidityGuard.FolderScope.Spam,
            _ => null
        };

        /// <summary>
        /// Registers each chunk's start UID with the cursor before writing the chunk. A worker
        /// therefore cannot complete a chunk the cursor has not yet seen.
        /// </summary>
        private static void EnqueueChunks(ChannelWriter<Chunk> writer, HeaderChunkCursor cursor, string email, FolderType type,
                                          string folderPath, uint startUid, uint endUid)
        {
            const uint chunkSize = ChunkSize;
            var role = MapRole(type);
            for (uint uid = startUid; uid <= endUid; uid += chunkSize)
            {
                // Clamps the last chunk to endUid. For example, start 2201 and endUid 2450 gives
                // 2201-2450 instead of 2201-2700.
                var end = Math.Min(uid + chunkSize - 1, endUid);
                cursor.Register(role, uid);
                // TryWrite on an unbounded channel succeeds while the writer is open, and the
                // writer is completed only after every folder is enqueued.
                writer.TryWrite(new Chunk(email, type, folderPath, uid, end));
            }
        }

        internal static void NoteDiscoveredRoles(
            IMAPStorageManager storage, string email,
            IEnumerable<(FolderType Type, IMailFolder Folder)> folders)
        {
            foreach (var (type, folder) in folders)
                storage.NoteFolderSyncRole(email, folder.FullName, MapRole(type));
        }

        /// <summary>
        /// Looks only at the personal namespace root and one level below it. A parent marked
        /// NoSelect is skipped itself, but its children are still examined.
        /// </summary>
        private static async Task<List<(FolderType Type, IMailFolder Folder)>> DiscoverFoldersAsync(
            ImapClient client, CancellationToken ct)
        {
            var result = new List<(FolderType, IMailFolder)>();

            var allFolders = await ImapNamespaces.PersonalRoot(client).GetSubfoldersAsync(
                StatusItems.None, subscribedOnly: false, ct);

            foreach (var folder in allFolders)
            {
                if (!folder.Attributes.HasFlag(FolderAttributes.NoSelect))
                {
                    var mapped = MapFolder(folder);
                    if (mapped.HasValue)
                        result.Add((mapped.Value, folder));
                }

                // 한 단계 아래 서브 폴더까지 탐색한다.
                if (folder.Attributes.HasFlag(FolderAttributes.HasChildren))
                {
                    var sub = await folder.GetSubfoldersAsync(StatusItems.None, subscribedOnly: false, ct);
                    foreach (var s in sub)
                    {
                        if (s.Attributes.HasFlag(FolderAttributes.NoSelect)) continue;
                        var subMapped = MapFolder(s);
                        if (subMapped.HasValue)
                            result.Add((subMapped.Value, s));
                    }
                }
            }

            // INBOX가 발견되지 않았으면 클라이언트의 Inbox를 넣는다
            if (!result.Any(r => r.Item1 == FolderType.Inbox))
                result.Add((FolderType.Inbox, client.Inbox));

            return result;
        }

        /// <summary>폴더 특수 속성(또는 INBOX 이름)으로 폴더 역할을 정한다.</summary>
        private static FolderType? MapFolder(IMailFolder f)
        {
            // Checks run in a fixed order, and the name test comes last. A folder carrying the All
            // attribute is All Mail even if it is named INBOX.
            if (f.Attributes.HasFlag(FolderAttributes.All)) return FolderType.AllMail;
            if (f.Attributes.HasFlag(FolderAttributes.Sent)) return FolderType.Sent;
            if (f.Attributes.HasFlag(FolderAttributes.Drafts)) return FolderType.Drafts;
            if (f.Attributes.HasFlag(FolderAttributes.Trash)) return FolderType.Trash;
            if (f.Attributes.HasFlag(FolderAttributes.Junk)) return FolderType.Spam;
            if (string.Equals(f.Name, "INBOX", StringComparison.OrdinalIgnoreCase))
                return FolderType.Inbox;
            return null;
        }

        private void MarkAllFoldersCompletedOnFailure(string email, string code)
        {
            _log.Warn("ParallelSync forced complete (failure path) for {Email} code={Code}", email, code);
            // Uses every enum value, not only the discovered folders, so roles that do not exist
            // on this server are also marked complete.
            foreach (FolderType type in Enum.GetValues(typeof(FolderType)))
            {
                _syncState.MarkHeaderSyncCompleted(email, MapRole(type), code);
                _bus.Publish(new SyncStatusUpdated(email, SyncPhase.Completed, 1.0));
            }

            _bus.Publish(new InitialImapSyncCompleted(email));
        }

        /// <summary>
        /// 초기 동기화 실패의 처분을 정한다: 앱 비밀번호 미등록(<see cref="MissingAppPasswordException"/>)이면 알림을 보내지 않고,
        /// 재인증 · 영구 실패는 호출자에게 다시 던진다.
        /// </summary>
        internal static (bool Notify, bool ThrowToCaller) InitialSyncFailureRoute(Exception ex)
        {
            // The two flags are independent. A MissingAppPasswordException is still rethrown if
            // its policy is Reauth or Permanent.
            bool notify = ex is not MissingAppPasswordException;
            var policy = ex.GetImapPolicy();
            bool rethrow = policy is IMAPErrorPolicy.Reauth or IMAPErrorPolicy.Permanent;
            return (notify, rethrow);
        }

        /// <summary>
        /// 로그에 남길 폴더 경로 표식. 공통 폴더명은 그대로, 그 밖의 경로는 가려서 남긴다.
        /// </summary>
        private static string FolderForLog(string? path)
        {
            try
            {
                if (string.IsNullOrEmpty(path))
                    return "-";
                // IMAP 공통 폴더명에는 고유 정보가 없다 — 그대로 남긴다.
                if (path.Equals("INBOX", StringComparison.OrdinalIgnoreCase)
                    || path.StartsWith("[Gmail]/", StringComparison.OrdinalIgnoreCase)
                    || path.StartsWith("[Google Mail]/", StringComparison.OrdinalIgnoreCase))
                    return path;
                return LogPrivacy.ShapeTagged(path);
            }
            catch (Exception ex)
            {
                Serilog.Log.Debug("폴더 로그 표식 실패 — 「?」 로 code={Code}", ex.GetType().Name);
                return "?";
            }
        }

        // ── 내부 타입 ──────────────────────────────────────────

        private sealed record FolderUids(string Role, ConcurrentQueue<UniqueId> Uids);
    }
}
