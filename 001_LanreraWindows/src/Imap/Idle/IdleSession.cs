/*
 * Watches one account's inbox over a long-lived IMAP connection. StartAsync runs RunAsync on a
 * background task, which connects, retries queued operations, opens the inbox read-only and hands
 * over to WatchAsync until the connection drops or an error is thrown. WatchAsync waits with IDLE,
 * or with a timed wait and NOOP when the server lacks IDLE, and calls CatchUpAsync after a count
 * change or after each poll round. CatchUpAsync fetches headers from one past the stored last UID
 * through the header pool, whose body hook downloads bodies only for UIDs missing from the
 * recent-UID cache. Stop, restart and dispose all go through StopLoopAsync, which cancels the loop
 * and awaits it.
 */
using MailKit;
using MailKit.Net.Imap;
using Lanrera.Windows.Core;
using Lanrera.Windows.Imap.Sync;
using Lanrera.Windows.Logger;

namespace Lanrera.Windows.Imap.Idle;

/// <summary>
/// 계정 하나의 IDLE 세션 — 받은편지함을 IDLE 로 지켜보다 새 메일이 오면 헤더를 받아 저장하고 본문을 받는다.
/// 서버가 IDLE 을 모르면 30초마다 NOOP 으로 순회한다. 연결이 끊기면 잠시 쉬고 다시 연결한다.
/// </summary>
internal sealed class IdleSession : IAsyncDisposable
{
    /// <summary>
    /// The done token ends an IDLE after nine minutes and the loop issues a new one; with no count
    /// change, no catch-up runs in between.
    /// </summary>
    private static readonly TimeSpan IdleRefresh = TimeSpan.FromMinutes(9);
    /// <summary>
    /// Without IDLE, each round waits this long, sends NOOP and then always catches up.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Pause after a failed connect or watch; cancellation during the pause ends the loop instead
    /// of reconnecting.
    /// </summary>
    private static readonly TimeSpan ReconnectDelay = TimeSpan.FromSeconds(30);
    private const string InboxRole = "inbox";

    private readonly string _email;
    private readonly string _host;
    private readonly int _port;
    private readonly LanreraImapClientFactory _factory;
    private readonly HeaderSyncWorkPool _headerPool;
    private readonly BodyBatchDownloader _bodyDownloader;
    private readonly SpecialFolderDiscovery _folderDiscovery;
    private readonly PersistenceController _persistence;
    private readonly EventBus _bus;
    private readonly MailRetryManager _retry;
    private readonly SyncStateManager _syncState;
    private readonly EmailOperationsManager _ops;
    private readonly ImapLogger _log;
    private readonly Lanrera.Windows.Insights.ReadTrackingRecorder? _readTracking;
    /// <summary>
    /// Holds UIDs whose bodies were downloaded by this session; RestartAsync clears it.
    /// </summary>
    private readonly RecentlySyncedUidCache _recent = new(512);

    private CancellationTokenSource? _cts;
    private Task? _loop;
    /// <summary>
    /// Set once by DisposeAsync; after that StartAsync and RestartAsync do nothing and IsStuck
    /// reports false.
    /// </summary>
    private volatile bool _disposed;

    public IdleSession(string email, string host, int port, LanreraImapClientFactory factory,
        HeaderSyncWorkPool headerPool, BodyBatchDownloader bodyDownloader, SpecialFolderDiscovery folderDiscovery,
        PersistenceController persistence, EventBus bus, MailRetryManager retry, SyncStateManager syncState,
        EmailOperationsManager ops, ImapLogger log, Lanrera.Windows.Insights.ReadTrackingRecorder? readTracking)
    {
        _email = email;
        _host = host;
        _port = port;
        _factory = factory;
        _headerPool = headerPool;
        _bodyDownloader = bodyDownloader;
        _folderDiscovery = folderDiscovery;
        _persistence = persistence;
        _bus = bus;
        _retry = retry;
        _syncState = syncState;
        _ops = ops;
        _log = log;
        _readTracking = readTracking;
    }

    /// <summary>루프가 정지 요청 없이 끝났다 — 헬스 모니터가 재시작한다.</summary>
    public bool IsStuck => !_disposed && _loop is { IsCompleted: true };

    /// <summary>
    /// Returns at once; the loop's token is linked to ct, so either the caller's token or
    /// StopLoopAsync's Cancel stops it.
    /// </summary>
    public Task StartAsync(CancellationToken ct = default)
    {
        if (_disposed) return Task.CompletedTask;
        var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        _cts = cts;
        _loop = Task.Run(() => RunAsync(cts.Token));
        _log.Info("IDLE session started: {Email}", _email);
        return Task.CompletedTask;
    }

    public async Task RestartAsync()
    {
        if (_disposed) return;
        await StopLoopAsync();
        // Clearing the cache lets the new loop fetch bodies again for any UID the header pool
        // hands it.
        _recent.Clear();
        await StartAsync();
    }

    /// <summary>
    /// Fields are taken and cleared first, so a second call finds no source and returns; the source
    /// is disposed only after the loop has finished with its token.
    /// </summary>
    private async Task StopLoopAsync()
    {
        var cts = _cts;
        var loop = _loop;
        _cts = null;
        _loop = null;
        if (cts == null) return;
        cts.Cancel();
        try { if (loop != null) await loop; }
        catch (Exception ex) { _log.Debug("IDLE loop stop: {Type}", ex.GetType().Name); }
        cts.Dispose();
    }

    private async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // The client is disposed at the end of each pass; if WatchAsync returns because
                // the connection dropped, the while loop reconnects at once, without the delay.
                using var client = await _factory.ConnectAsync(_email, _host, _port, ct);
                // Queued operations are retried on every new connection before the inbox is
                // watched.
                await RetryPendingOpsAsync(ct);
                var inbox = client.Inbox;
                await inbox.OpenAsync(FolderAccess.ReadOnly, ct);
                await WatchAsync(client, inbox, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                _log.Warn("IDLE session error {Email} code={Code}: {Err} — reconnect in {Sec}s",
                    _email, SyncStateManager.FailureCodeOf(ex), ex.Message, ReconnectDelay.TotalSeconds);
                SyncHealthLedger.Shared.RecordFailure(_email, "idle/inbox", "idle_error:" + SyncStateManager.FailureCodeOf(ex));
                try { await Task.Delay(ReconnectDelay, ct); }
                catch (OperationCanceledException) { return; }
            }
        }
    }

    /// <summary>
    /// A failed retry is logged and swallowed so the inbox is still watched; cancellation passes up
    /// to RunAsync.
    /// </summary>
    private async Task RetryPendingOpsAsync(CancellationToken ct)
    {
        try
        {
            if (_retry.PendingOpsCount(_email) > 0)
                await _retry.RetryAllPendingOpsAsync(_email, _ops, _ => (_host, _port), ct, true);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.Warn("IDLE pending op retry failed {Email}: {Err}", _email, ex.Message);
        }
    }

    /// <summary>마지막으로 저장한 UID 다음부터 UIDNEXT 앞까지 헤더를 받는다.</summary>
    private async Task CatchUpAsync(ImapClient client, IMailFolder inbox, CancellationToken ct, bool countChanged = false)
    {
        var lastUid = (uint)await _syncState.GetLastUidAsync(_email, InboxRole, ct);
        // UIDNEXT is only as fresh as the SELECT: after the server reports a new count during IDLE it is stale.
        var uidNext = countChanged ? 0 : inbox.UidNext?.Id ?? 0;
        // Example: last UID 100 and UIDNEXT 101 mean nothing new, so no header fetch runs; after a
        // count change, or with no UIDNEXT, uidNext is 0 and the fetch always runs.
        if (uidNext != 0 && uidNext <= lastUid + 1) return;
        // The body hook sends the UIDs stored by the pool to DownloadBodiesAsync over this same
        // client.
        var count = await _headerPool.RunAsync(new HeaderFetchJob(_email, inbox, InboxRole, lastUid + 1, null,
            Ct: ct, BodyHook: (email, role, folder, uids, token) => DownloadBodiesAsync(client, email, role, folder, uids, token)));
        if (count > 0)
        {
            _log.Info("IDLE new mail {Email}: {N}", _email, count);
            _bus.Publish(new SyncStatusUpdated(_email, SyncPhase.Completed, 1.0));
        }
    }

    /// <summary>
    /// UIDs are marked only after the download returns, so a throwing download leaves them eligible
    /// for the next catch-up.
    /// </summary>
    private async Task DownloadBodiesAsync(ImapClient client, string email, string role, IMailFolder folder,
        IReadOnlyList<UniqueId> uids, CancellationToken ct)
    {
        // A UID whose body was fetched a moment ago is not fetched again when the server repeats it.
        var fresh = uids.Where(u => !_recent.WasRecent(u.Id)).ToList();
        if (fresh.Count == 0) return;
        await _bodyDownloader.DownloadAsync(email, client, role, folder, fresh, ct);
        foreach (var u in fresh) _recent.Mark(u.Id);
    }

    /// <summary>IDLE(또는 NOOP 순회)로 받은편지함을 지켜보다 메시지 수가 바뀌면 따라잡는다.</summary>
    private async Task WatchAsync(ImapClient client, IMailFolder inbox, CancellationToken ct)
    {
        // The capability is read once per connection and picks IDLE or NOOP polling for the whole
        // watch.
        var supportsIdle = client.Capabilities.HasFlag(ImapCapabilities.Idle);
        // A new count that the server reports with a catch-up's own answers is not reported again by the next IDLE,
        // so the handler stays on while catching up and such a change is caught up before waiting again.
        var changed = false;
        CancellationTokenSource? done = null;
        // Setting changed and cancelling done ends an IDLE or a poll wait early; the catch covers
        // a source the using block has already disposed.
        void OnCountChanged(object? s, EventArgs e)
        {
            changed = true;
            try { done?.Cancel(); } catch (ObjectDisposedException) { }
        }
        inbox.CountChanged += OnCountChanged;
        try
        {
            // The first catch-up picks up mail that arrived while the session was disconnected.
            await CatchUpAsync(client, inbox, ct);
            // When the connection drops the loop ends, and RunAsync reconnects.
            while (!ct.IsCancellationRequested && client.IsConnected)
            {
                // A change reported during the last catch-up skips the wait, because the next IDLE
                // would not report it again.
                if (!changed)
                {
                    using (done = new CancellationTokenSource(supportsIdle ? IdleRefresh : PollInterval))
                    {
                        if (supportsIdle)
                            await client.IdleAsync(done.Token, ct);
                        else
                        {
                            using var wait = CancellationTokenSource.CreateLinkedTokenSource(done.Token, ct);
                            // The wait ends when done times out or the handler cancels it; only
                            // cancellation of ct escapes the catch.
                            try { await Task.Delay(Timeout.Infinite, wait.Token); }
                            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { }
                            // NOOP gives the server a chance to report a new message count.
                            await client.NoOpAsync(ct);
                        }
                    }
                    done = null;
                }
                // Polling catches up every round; with IDLE, a catch-up runs only after a reported
                // change.
                if (changed || !supportsIdle)
                {
                    // The flag is copied and reset before the catch-up, so a change reported
                    // during the catch-up sets it again for the next round.
                    var countChanged = changed;
                    changed = false;
                    await CatchUpAsync(client, inbox, ct, countChanged);
                }
            }
        }
        finally
        {
            // Detaching keeps this closure from firing on the inbox after the watch has ended.
            inbox.CountChanged -= OnCountChanged;
        }
    }

    /// <summary>
    /// Disposing twice is harmless; the flag is set before stopping, so IsStuck stays false while
    /// the loop winds down.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        _disposed = true;
        await StopLoopAsync();
        _log.Info("IDLE session stopped: {Email}", _email);
    }
}
