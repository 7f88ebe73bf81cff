/*
 * Keeps one connected ImapClient per pair of email and session type. A cached client is handed
 * back while its access token matches the current one and it is still connected and authenticated;
 * otherwise it is closed and the factory connects a new one. A timer evicts sessions that have not
 * been used for more than five minutes. The class also holds per-account semaphores keyed on the
 * lowercased email: a one-slot sync mutex and a four-slot worker gate. DisposeAsync stops the
 * timer and closes every cached client.
 */
using MailKit.Net.Imap;
using MailKit;
using MailKit.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Authentication;
using System.Collections.Concurrent;
using Lanrera.Windows.Logger;
using Lanrera.Windows.Manager.Auth;

namespace Lanrera.Windows.Imap;

#nullable enable
public sealed class IMAPSessionManager : IAsyncDisposable
{
    private readonly LanreraImapClientFactory _factory;
    private readonly AccessTokenManager _accessTokens;
    private readonly ImapLogger _log;

    /// <summary>
    /// This value is both the idle threshold and the timer period, so a session can live almost
    /// twice as long. For example, a session used at 0:01 is 4:59 idle at the 5:00 tick, which is
    /// not over five minutes, so it is only evicted at 10:00.
    /// </summary>
    private static readonly TimeSpan SessionIdleTimeout = TimeSpan.FromMinutes(5);

    // 长连接 session 缓存: (email, SessionType) → cached session
    private readonly ConcurrentDictionary<(string Email, SessionType Type), CachedSession> _cache = new();

    // 每账户同步互斥（防并发 SyncAccount 导致 SynchronizeAsync 冲突）
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _accountMutex = new(StringComparer.OrdinalIgnoreCase);

    // 每账户 Worker 并发信号量（防 per-request fresh connection 无限增长）
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _workerSem = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Each account's gate has an initial and maximum count of 4, so a fifth concurrent
    /// AcquireWorkerSlotAsync waits until a ReleaseWorkerSlot call frees a slot.
    /// </summary>
    private const int MaxWorkerSessionsPerAccount = 4;

    // 后台清理计时器
    private readonly Timer _cleanupTimer;

    public IMAPSessionManager(LanreraImapClientFactory factory, AccessTokenManager accessTokens, ImapLogger log)
    {
        _factory = factory;
        _accessTokens = accessTokens;
        _log = log;
        // The callback runs on a thread-pool thread, first after five minutes and then every five
        // minutes.
        _cleanupTimer = new Timer(_ => Cleanup(), null, SessionIdleTimeout, SessionIdleTimeout);
    }

    /// <summary>
    /// 获取指定账户的同步互斥锁（防并发 SyncAccount）
    /// </summary>
    public SemaphoreSlim AccountMutex(string email)
        => _accountMutex.GetOrAdd(email.ToLowerInvariant(), _ => new SemaphoreSlim(1, 1));

    private const int MaxConnectionsPerAccount = 15;

    /// <summary>
    /// 等待 Worker 并发槽（每账户最多 4 个同时运行的 Worker）。
    /// 防止每个请求通过 fresh connection 时，
    /// 同一账户的 Worker 无限增长。
    /// </summary>
    public Task AcquireWorkerSlotAsync(string email, CancellationToken ct = default)
        => _workerSem.GetOrAdd(email.ToLowerInvariant(),
            _ => new SemaphoreSlim(MaxWorkerSessionsPerAccount, MaxWorkerSessionsPerAccount))
                .WaitAsync(ct);

    /// <summary>
    /// 释放 Worker 并发槽
    /// </summary>
    public void ReleaseWorkerSlot(string email)
    {
        // If no gate was ever created for the account, this does nothing.
        if (_workerSem.TryGetValue(email.ToLowerInvariant(), out var s))
        {
            // Releasing a gate already at four throws SemaphoreFullException; swallowing it keeps
            // the count capped at four.
            try { s.Release(); } catch (SemaphoreFullException) { }
        }
    }

    /// <summary>
    /// 获取（或创建）指定账户+类型的 IMAPSession。
    /// 不同类型的会话相互隔离。
    /// 如果 token 变了旧会话自动关闭。
    /// </summary>
    public async Task<ImapClient> AcquireAsync(
        string email, string host, int port, SessionType type,
        CancellationToken ct = default)
    {
        // The token is fetched on every call so it can be compared with the cached snapshot; a
        // null token throws before the cache is touched.
        var token = await _accessTokens.GetAccessTokenAsync(email)
            ?? throw new InvalidOperationException("No access token for " + email);

        // The email is used as passed, so this key is case-sensitive, unlike the semaphore maps.
        var key = (email, type);

        // 检查缓存
        if (_cache.TryGetValue(key, out var cached))
        {
            // 检查 token 是否变了、连接是否仍可用
            if (cached.TokenSnapshot == token
                && cached.Client.IsConnected
                && cached.Client.IsAuthenticated)
            {
                // Refreshing LastUsed on each hit keeps Cleanup from evicting a session that is
                // still in use.
                cached.LastUsed = DateTimeOffset.UtcNow;
                return cached.Client;
            }

            // token 变了或连接失效 — 旧会话作废
            await DisposeSafelyAsync(cached.Client);
            _cache.TryRemove(key, out _);
        }

        // 创建新会话
        var client = await _factory.ConnectAsync(email, host, port, ct);
        // The indexer overwrites any entry another caller stored for the same key in the meantime.
        _cache[key] = new CachedSession
        {
            Client = client,
            TokenSnapshot = token,
            LastUsed = DateTimeOffset.UtcNow,
        };

        _log.Info("IMAP {Type} session created for {Email}", type, email);
        return client;
    }

    /// <summary>
    /// 强制断连并清除缓存（Token 过期签发等场景）
    /// </summary>
    public async Task ForceDisconnectAsync(string email, SessionType type)
    {
        var key = (email, type);
        if (_cache.TryRemove(key, out var cached))
        {
            await DisposeSafelyAsync(cached.Client);
        }
    }

    /// <summary>
    /// Disconnect and dispose are wrapped separately, so Dispose still runs when the QUIT exchange
    /// throws.
    /// </summary>
    private static async Task DisposeSafelyAsync(ImapClient client)
    {
        try { if (client.IsConnected) await client.DisconnectAsync(true); } catch { }
        try { client.Dispose(); } catch { }
    }

    private void Cleanup()
    {
        var now = DateTimeOffset.UtcNow;

        // Enumerating a ConcurrentDictionary tolerates the removals made inside this loop.
        foreach (var kvp in _cache)
        {
            if (now - kvp.Value.LastUsed > SessionIdleTimeout)
            {
                // TryRemove succeeds only for the caller that actually removes the entry, so an
                // entry taken concurrently by AcquireAsync or ForceDisconnectAsync is not disposed
                // here as well.
                if (_cache.TryRemove(kvp.Key, out var cached))
                {
                    // The dispose is not awaited because the timer callback is synchronous.
                    _ = DisposeSafelyAsync(cached.Client);
                    _log.Info("IMAP {Type} session expired for {Email}", kvp.Key.Type, kvp.Key.Email);
                }
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        try { await _cleanupTimer.DisposeAsync(); } catch { }
        // The values are copied before the map is cleared, so the clients can still be disposed
        // afterwards.
        var all = _cache.Values.ToList();
        _cache.Clear();
        foreach (var c in all)
            await DisposeSafelyAsync(c.Client);
    }

    /// <summary>
    /// TokenSnapshot is the token the client connected with. LastUsed is the only mutable field and
    /// drives eviction.
    /// </summary>
    private sealed class CachedSession
    {
        public required ImapClient Client { get; init; }
        public required string TokenSnapshot { get; init; }
        public DateTimeOffset LastUsed { get; set; }
    }

    /// <summary>
    /// Each value gets its own cache entry, so one account can hold up to five separate clients.
    /// </summary>
    public enum SessionType
    {
        Sync,
        Realtime,
        Worker,    // 临时 Worker 会话
        BatchKit,
        Idle       // IDLE 监听会话
    }
}
