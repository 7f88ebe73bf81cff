/*
 * Coordinates how IMAP operations share clients and when those clients are closed. RunAsync takes
 * a slot from a semaphore chosen by operation type, retains the client by raising its reference
 * count, runs the work, and then releases both. When a client's count reaches zero, a disconnect
 * is scheduled 30 seconds later and is cancelled if the client is retained again. Clients retained
 * as permanent are skipped by that scheduling and are closed only by the force-disconnect methods
 * or by disposal. Separately, per-account cancellation sources let CancelAsync cancel every token
 * that CreateScope handed out for that account.
 */
using Microsoft.Extensions.Logging;
using MailKit.Net.Imap;
using MailKit;
using System.Collections.Concurrent;
using Lanrera.Windows.Logger;

namespace Lanrera.Windows.Imap
{
    /// <summary>
    /// IMAP 操作生命周期管理器（异步版）
    /// 
    /// 解决的问题:
    /// 1. 操作中直接 Dispose → ObjectDisposedException
    /// 2. 操作完成即 disconnect → FETCH 返回空响应
    /// 3. 高延迟网络下 T+110ms cancel → 死账户无法清理
    /// 
    /// 架构:
    /// - Per-session: 引用计数 + 延迟 disconnect
    /// - Per-account: 可取消操作 token
    /// - Per-type: SemaphoreSlim 并发限流
    /// </summary>
    public sealed class ImapOperationLifecycleManager : IAsyncDisposable
    {
        private readonly ImapLogger _log;

        // ============================================================
        // 每个操作类型的并发限制
        // ============================================================

        private readonly SemaphoreSlim _headerSem    = new(10, 10);
        /// <summary>
        /// These four semaphores are sized 10, 16, 16 and 4. Each caps how many RunAsync calls of
        /// its type run at once across all clients.
        /// </summary>
        private readonly SemaphoreSlim _bodyHighSem  = new(16, 16);
        private readonly SemaphoreSlim _bodySem      = new(16, 16);
        private readonly SemaphoreSlim _otherSem     = new(4, 4);

        // ============================================================
        // 每个 session 的会话上下文（引用计数 + 延迟 disconnect）
        // ============================================================

        private sealed class SessionContext
        {
            /// <summary>
            /// Count, DisconnectCts and IsPermanent are read and changed only while the context
            /// object is locked, which serializes Retain, Release and the delayed check for the
            /// same client.
            /// </summary>
            public required ImapClient Client;
            public int                       Count;             // 当前活跃操作数
            public CancellationTokenSource?  DisconnectCts;     // 非 null = 等待断连
            public bool                      IsPermanent;       // true = IDLE 会话，不断连
        }

        // key = ImapClient 引用（class，无哈希碰撞）
        private readonly ConcurrentDictionary<ImapClient, SessionContext> _sessions = new();

        // 防止重复断连（每个 session 只成功断连一次）
        private readonly ConcurrentDictionary<ImapClient, byte> _disconnected = new();

        /// <summary>
        /// 查询 session 是否已断连（Dispose 竞态防护）
        /// </summary>
        public bool IsDisconnected(ImapClient client)
            => _disconnected.ContainsKey(client);

        // ============================================================
        // 每个 account 的可取消操作 token
        // ============================================================

        private readonly ConcurrentDictionary<string, CancellationTokenSource> _perAccount = new(StringComparer.OrdinalIgnoreCase);

        // 延迟断连时间（给并发操作留出重新入队的缓冲期）
        private static readonly TimeSpan DisconnectDelay = TimeSpan.FromSeconds(30);

        public ImapOperationLifecycleManager(ImapLogger log) => _log = log;

        // ============================================================
        // 账户级取消
        // ============================================================

        /// <summary>
        /// 获取账户级可取消 token。
        /// 当 CancelAsync 被调用时 token 会被取消，
        /// 使用该 token 的操作会抛出 OperationCanceledException。
        /// 不设超时，超时由 Worker 层根据操作类型自行控制。
        /// </summary>
        public CancellationToken CreateScope(string accountEmail)
        {
            // Repeated calls return the same source's token until CancelAsync removes it. A later
            // call then creates a fresh, uncancelled source, while tokens handed out earlier stay
            // cancelled.
            var cts = _perAccount.GetOrAdd(accountEmail, _ => new CancellationTokenSource());
            return cts.Token;
        }

        /// <summary>
        /// 取消指定账户的所有正在进行的操作。
        /// 此方法立即返回；取消是异步的，操作可能不会立即停止。
        /// </summary>
        public Task CancelAsync(string accountEmail)
        {
            // The source is removed before it is cancelled, so a CreateScope racing with this call
            // gets a new source rather than the one being cancelled.
            if (_perAccount.TryRemove(accountEmail, out var cts))
            {
                try { cts.Cancel(); } catch { }
                cts.Dispose();
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// 取消所有账户的操作
        /// </summary>
        public Task CancelAllAsync()
        {
            // Each entry goes through TryRemove, so an entry that a concurrent CancelAsync already
            // took is not cancelled or disposed twice.
            foreach (var kv in _perAccount)
            {
                if (_perAccount.TryRemove(kv.Key, out var cts))
                {
                    try { cts.Cancel(); } catch { }
                    cts.Dispose();
                }
            }
            return Task.CompletedTask;
        }

        // ============================================================
        // 引用计数 + 延迟断连
        // ============================================================

        /// <summary>
        /// 保留 session（操作开始时调用）。
        /// 增加引用计数，取消任何挂起的断连操作。
        /// </summary>
        public void Retain(ImapClient client)
        {
            // The context is created on the first retain of a client and stays in the map until a
            // delayed or forced disconnect removes it.
            var ctx = _sessions.GetOrAdd(client, c => new SessionContext { Client = c, Count = 0 });
            lock (ctx)
            {
                // 取消挂起的断连
                if (ctx.DisconnectCts != null)
                {
                    // Cancelling this source makes the pending Task.Delay in Release throw, so
                    // that scheduled disconnect returns without acting.
                    ctx.DisconnectCts.Cancel();
                    ctx.DisconnectCts.Dispose();
                    ctx.DisconnectCts = null;
                }
                ctx.Count++;
            }
        }

        /// <summary>
        /// 保留永久会话（IDLE 会话使用）。
        /// 永久会话不参与断连——只有 ForceDisconnect 等显式操作才会断开。
        /// </summary>
        public void RetainPermanent(ImapClient client)
        {
            var ctx = _sessions.GetOrAdd(client, c => new SessionContext { Client = c, Count = 0 });
            lock (ctx)
            {
                // Nothing ever resets IsPermanent, so once a client is marked permanent, it stays
                // permanent for as long as its context exists.
                ctx.DisconnectCts?.Cancel();
                ctx.DisconnectCts?.Dispose();
                ctx.DisconnectCts = null;
                ctx.Count++;
                ctx.IsPermanent = true;
            }
            _log.Info("IDLE permanent session retained");
        }

        /// <summary>
        /// 释放会话引用（操作完成时调用）。
        /// 仅当引用计数为 0 且非 IDLE 会话时，调度延迟断连。
        /// IDLE 会话（IsPermanent）永不在此调度断连。
        /// </summary>
        public void Release(ImapClient client)
        {
            // A client that was never retained, or whose context was already removed, is ignored.
            if (!_sessions.TryGetValue(client, out var ctx))
                return;

            CancellationToken token;
            lock (ctx)
            {
                // The count drops even for permanent sessions; only the scheduling below is
                // skipped for them.
                ctx.Count--;

                // IDLE 会话不参与引用计数断连
                if (ctx.IsPermanent)
                    return;

                if (ctx.Count > 0)
                    return;

                // 引用计数归零 → 调度延迟断连
                ctx.DisconnectCts?.Cancel();
                ctx.DisconnectCts?.Dispose();
                ctx.DisconnectCts = new CancellationTokenSource();
                // Read inside the lock, before any Retain can dispose this source or clear the field.
                token = ctx.DisconnectCts.Token;
            }
            // The delay runs on the thread pool, so Release returns without waiting for it.
            Task.Run(async () =>
            {
                try
                {
                    // The token was captured inside the lock, so a Retain that cancels and
                    // disposes the source still cancels this delay.
                    await Task.Delay(DisconnectDelay, token);
                }
                catch (TaskCanceledException)
                {
                    return;
                }
                await CheckAndDisconnectAsync(client);
            });
        }

        /// <summary>
        /// 延迟断连之前再检查一次（防止 TOCTOU 竞态）
        /// </summary>
        private async Task CheckAndDisconnectAsync(ImapClient client)
        {
            // The state is checked again under the lock, because a Retain may run after the delay
            // ends but before this point.
            if (!_sessions.TryGetValue(client, out var ctx))
                return;

            lock (ctx)
            {
                // 永久会话（IDLE）不参与延迟断连
                if (ctx.IsPermanent)
                {
                    _log.Debug("IDLE permanent — skip disconnect");
                    return;
                }
                if (ctx.Count > 0)
                {
                    _log.Debug("Session reused — disconnect cancelled");
                    return;
                }

                // 移除并断连
                _sessions.TryRemove(client, out _);
            }

            // The disconnect runs outside the lock because awaiting inside a lock statement is not
            // allowed.
            await SafeDisconnectAsync(client, "delayed disconnect");
        }

        /// <summary>
        /// 强制断连单个 session（管理员操作 / 恢复流程）。
        /// 不等待延迟期。
        /// </summary>
        public async Task ForceDisconnectAsync(ImapClient client)
        {
            // Once the context is removed, later Release calls for this client do nothing. The
            // disconnect below runs even for a client that was never tracked.
            if (_sessions.TryRemove(client, out var ctx))
            {
                lock (ctx)
                {
                    ctx.DisconnectCts?.Cancel();
                    ctx.DisconnectCts?.Dispose();
                    ctx.DisconnectCts = null;
                }
            }

            await SafeDisconnectAsync(client, "force disconnect");
        }

        /// <summary>
        /// 强制断连所有 session
        /// </summary>
        public async Task ForceDisconnectAllAsync()
        {
            // Copying the keys before clearing the map means delayed disconnect tasks that fire
            // later find no context and return.
            var snapshot = _sessions.Keys.ToArray();
            _sessions.Clear();

            foreach (var client in snapshot)
                await SafeDisconnectAsync(client, "force disconnect all");

            _log.Info("Force-disconnected {N} sessions", snapshot.Length);
        }

        /// <summary>
        /// 安全断连 — 每个 session 只断连一次。
        /// 60 秒后从已断连集合中移除。
        /// </summary>
        private async Task SafeDisconnectAsync(ImapClient client, string reason)
        {
            // TryAdd fails for a client already disconnected within the last 60 seconds, so each
            // client is disconnected once in that window.
            if (!_disconnected.TryAdd(client, 0))
            {
                _log.Debug("Already disconnected — skip");
                return;
            }

            try
            {
                if (client.IsConnected)
                    await client.DisconnectAsync(quit: true);

                client.Dispose();
            }
            catch (Exception ex)
            {
                // Errors are logged as warnings and not rethrown, so the force-disconnect loops
                // keep going past a failing client.
                _log.Warn("Disconnect error ({Reason}): {Err}", reason, ex.Message);
            }

            // The entry is dropped after 60 seconds, so IsDisconnected reports true only during
            // that window.
            _ = Task.Run(async () =>
            {
                await Task.Delay(TimeSpan.FromSeconds(60));
                _disconnected.TryRemove(client, out _);
            });
        }

        // ============================================================
        // 操作类型
        // ============================================================

        public enum OperationType
        {
            Header,
            Body,
            BodyHigh,
            Other
        }

        /// <summary>
        /// 执行一个 IMAP 操作，自动管理 session 生命周期。
        /// body 期间 session.Retain() 确保不被断连。
        /// finally 中 session.Release()。
        /// </summary>
        public async Task<T> RunAsync<T>(
            ImapClient session,
            OperationType type,
            Func<CancellationToken, Task<T>> work,
            CancellationToken ct = default)
        {
            // Other, and any value not listed, uses the four-slot semaphore.
            var sem = type switch
            {
                OperationType.Header   => _headerSem,
                OperationType.BodyHigh => _bodyHighSem,
                OperationType.Body     => _bodySem,
                _                      => _otherSem
            };

            // The wait happens before Retain, so a call cancelled while waiting neither retains
            // nor releases the client.
            await sem.WaitAsync(ct);
            Retain(session);
            try
            {
                return await work(ct);
            }
            finally
            {
                sem.Release();
                Release(session);
            }
        }

        // ============================================================
        // Dispose
        // ============================================================

        public async ValueTask DisposeAsync()
        {
            // Clients are disconnected before the semaphores are disposed.
            await ForceDisconnectAllAsync();
            _headerSem.Dispose();
            _bodyHighSem.Dispose();
            _bodySem.Dispose();
            _otherSem.Dispose();
        }
    }
}
