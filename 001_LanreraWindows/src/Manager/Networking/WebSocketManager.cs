/*
 * Keeps one client WebSocket connection open, reconnecting with doubling backoff, authenticating
 * with the current session token, and resuming from the highest agent_stream sequence received so
 * far. Each parsed envelope is republished to subscribers, stamped with a connection generation.
 * StartAsync, StopAsync and ReconnectAsync take a shared lifecycle semaphore and start or cancel a
 * background LoopAsync. That loop connects, sends the auth frame and then an optional resume
 * frame, and runs ReceiveLoopAsync until the socket ends. Received frames go through Dispatch,
 * which traces them, advances the sequence, may start an ACK pump and emits them, while OS
 * network-change events abort the socket or schedule a debounced reconnect.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Lanrera.Windows.AppStatus;
using Lanrera.Windows.AppStatus.Trace;
using Lanrera.Windows.Core;
using Lanrera.Windows.Manager.Auth;
using Serilog;

namespace Lanrera.Windows.Manager.Networking;

/// <summary>
/// Owns the current socket, the loop task, the sequence and ACK counters, and the partial_text run
/// counters. Callers watch Incoming for envelopes and the EventBus for connection and
/// network-availability changes.
/// </summary>
public sealed class WebSocketManager : IDisposable
{
    /// <summary>
    /// Size of one ReceiveAsync read. A message larger than this is assembled from several reads
    /// into a MemoryStream.
    /// </summary>
    private const int ReceiveChunkBytes = 16 * 1024;
    /// <summary>
    /// Cap on an assembled message. A larger message is still read to its end so framing stays in
    /// step, but it is dropped rather than dispatched, and the connection stays open.
    /// </summary>
    private const int MaxMessageBytes = 8 * 1024 * 1024;

    /// <summary>
    /// The reconnect wait starts here and doubles after each wait, capped by MaxBackoffMs: 1000,
    /// 2000, 4000 … 32000, then 60000, because 64000 is capped.
    /// </summary>
    private const int InitialBackoffMs = 1_000;
    private const int MaxBackoffMs = 60_000;
    /// <summary>
    /// A connection that lasted at least this long counts as healthy, and the backoff returns to
    /// InitialBackoffMs when it ends.
    /// </summary>
    private const int HealthyDwellMs = 30_000;
    private const int KeepAliveTimeoutSeconds = 15;
    /// <summary>
    /// Backoff stored after a session refresh on a session-fatal close. After that wait it doubles
    /// to 10000 like any other.
    /// </summary>
    private const int SessionRetryMs = 5000;
    // 세션 토큰이 아직 준비되지 않아 연결이 보류되는 동안의 재확인 간격이다.
    private const int NoTokenRetryMs = 2_000;
    // NetworkChange 주소·가용성 변경 이벤트를 받은 뒤 이 지연으로 디바운스해 재접속을 시도한다.
    private const int NetProbeDebounceMs = 2_000;
    /// <summary>
    /// Minimum spacing between ACKs that partial_text chunks can trigger. Any other agent_stream
    /// event may ACK at once.
    /// </summary>
    private static readonly TimeSpan AckMinGap = TimeSpan.FromSeconds(1);

    // 스트림 파트(partial_text)는 청크가 수십 개라 파트마다 재면 로그가 스팸이 된다. 이 간격보다
    // 오래 비면(턴 종료/툴 실행) 한 파트로 보고 직전 파트를 요약 한 줄로 찍는다.
    private static readonly TimeSpan PartialRunIdleGap = TimeSpan.FromSeconds(30);

    private readonly WebSocketOptions _opts;
    private readonly SessionTokenManager _tokens;
    private readonly EventBus _bus;
    /// <summary>
    /// Socket of the current connection attempt, or null between attempts. IsConnected,
    /// SendRawAsync and MaybeSendAck read it without a lock.
    /// </summary>
    private ClientWebSocket? _socket;
    /// <summary>
    /// Cancels the loop started by the latest StartCore. StopCoreAsync clears it before cancelling.
    /// </summary>
    private CancellationTokenSource? _loopCts;
    /// <summary>
    /// Loop task. StartCore does not start a second loop while this one is still running.
    /// </summary>
    private Task? _receiveLoop;
    /// <summary>
    /// Backs Incoming. OnNext is called on the receive loop, so subscribers run synchronously there
    /// and delay the next read.
    /// </summary>
    private readonly System.Reactive.Subjects.Subject<WsEnvelope> _broadcast = new();
    /// <summary>
    /// Serializes StartAsync, StopAsync and ReconnectAsync. The Core methods assume the caller
    /// already holds it.
    /// </summary>
    private readonly SemaphoreSlim _lifecycleGate = new(1, 1);
    // 한 소켓에 동시에 하나의 송신만 흐르도록 모든 송신(ACK·auth·resume·raw)을 한 줄로 세운다.
    private readonly SemaphoreSlim _sendGate = new(1, 1);

    // 재접속에 쓰는 last_sequence(replay backfill) + 서버 ACK 헤드라인.
    private long _lastSequence;
    /// <summary>
    /// Highest sequence already put in an ACK frame. PumpAcksAsync sets it before sending.
    /// </summary>
    private long _lastAckedSequence;
    /// <summary>
    /// Starts at 0, so the elapsed time is large and the first partial_text ACK is never throttled.
    /// </summary>
    private long _lastAckTicks; // Stopwatch.GetTimestamp
    /// <summary>
    /// Switched with Interlocked.Exchange so at most one PumpAcksAsync runs at a time.
    /// </summary>
    private int _ackSending; // 0=idle, 1=ACK 송신 펌프 실행 중(쌓인 만큼 한 줄로 흡수)
    /// <summary>
    /// Read and written through Volatile, because the loop, the network probe and the lifecycle
    /// methods run on different threads.
    /// </summary>
    private int _backoffMs = InitialBackoffMs;

    // partial_text 청크 묶음 요약(스팸 방지 — 청크 단위 로그 금지).
    private readonly object _partialRunGate = new();
    /// <summary>
    /// _partialChunks == 0 means no run is open. All five run fields are read and written only
    /// under _partialRunGate.
    /// </summary>
    private int _partialChunks;
    private long _partialFirstSeq;
    private long _partialLastSeq;
    private long _partialStartTicks;
    private long _partialLastTicks;

    // OS 주소·경로 변경 알림(NetworkChange) 감시. 한 번만 등록하고 Dispose에서 -= 로 해제한다.
    private bool _netSubscribed;
    /// <summary>
    /// Each scheduled probe takes a new value. A probe that wakes to find a different value gives
    /// up, and Dispose raises it to cancel pending probes.
    /// </summary>
    private int _netProbeToken;

    /// <summary>
    /// While set, ReconnectAsync and network probes do nothing and the loop does not reconnect
    /// after a takeover. Only StartCore clears it.
    /// </summary>
    private volatile bool _sessionEnded;

    /// <summary>
    /// Snapshot of a finished run. Ms is the time from the first chunk to the last chunk, not to
    /// the moment of logging.
    /// </summary>
    private readonly record struct PartialRunSummary(int Chunks, long Ms, long FirstSeq, long LastSeq, string End);

    /// <summary>
    /// Incremented after each successful ConnectAsync and on a resetting stop. Emit copies it into
    /// every envelope so subscribers can tell which connection a frame belongs to.
    /// </summary>
    private long _connectionGeneration;

    /// <summary>
    /// True from the moment ConnectAsync completes until close or abort. It does not wait for the
    /// server's auth acknowledgement.
    /// </summary>
    public bool IsConnected => _socket?.State == WebSocketState.Open;
    public IObservable<WsEnvelope> Incoming => _broadcast;
    public long ConnectionGeneration => Interlocked.Read(ref _connectionGeneration);

    /// <summary>
    /// Only stores dependencies. Nothing connects and no network events are watched until
    /// StartAsync.
    /// </summary>
    public WebSocketManager(WebSocketOptions opts, SessionTokenManager tokens, EventBus bus)
    {
        _opts = opts;
        _tokens = tokens;
        _bus = bus;
    }

    public async Task StartAsync()
    {
        await _lifecycleGate.WaitAsync().ConfigureAwait(false);
        try
        {
            StartCore();
        }
        finally
        {
            _lifecycleGate.Release();
        }
    }

    // 종료 래치가 서 있으면 되돌리고 백오프를 초기값으로 돌린다.
    private void StartCore()
    {
        // Clearing the latch is what lets a session stopped with resetSequence or ended by
        // takeover start again, with a fresh backoff.
        if (_sessionEnded)
        {
            _sessionEnded = false;
            Volatile.Write(ref _backoffMs, InitialBackoffMs);
        }
        // Network events are subscribed once and stay subscribed across stop and start until
        // Dispose.
        if (!_netSubscribed)
        {
            _netSubscribed = true;
            NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
            NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;
        }
        // A loop that is still running is left alone, so repeated StartAsync calls do not create a
        // second loop or a new token.
        if (_receiveLoop is { IsCompleted: false }) return;
        _loopCts = new CancellationTokenSource();
        var ct = _loopCts.Token;
        // The token is captured here, so later replacing or clearing _loopCts does not affect this
        // loop.
        _receiveLoop = Task.Run(() => LoopAsync(ct));
    }

    /// <summary>
    /// NetworkChange raises this on its own thread, so the handler touches only fields read with
    /// volatile or Interlocked access, plus the socket.
    /// </summary>
    private void OnNetworkAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs e)
    {
        if (!e.IsAvailable)
        {
            // 케이블 분리·Wi-Fi 해제·어댑터 비활성: 표준 close 프레임 전달을 기다리지 않고
            // 로컬 소켓을 즉시 중단해 ReceiveAsync가 곧바로 실패 경로로 떨어지게 한다. 중단으로
            // 루프를 죽이지는 않는다(연결 상태는 outer loop가 보유). 복귀는 아래 probe가 맡는다.
            Log.Information("Network unavailable — aborting WS socket (half-open → detected close)");
            try { _socket?.Abort(); } catch { }
        }
        // 가용성 변경을 EventBus로 알린다. 재접속은 구독자가 아니라 이 manager가 맡는다.
        try { _bus.Publish(new NetworkAvailabilityChanged(e.IsAvailable)); }
        catch (Exception ex) { Log.Warning(ex, "NetworkAvailabilityChanged publish failed (subscriber threw)"); }
        // Only regaining the network triggers a probe. A lost network leaves recovery to the
        // loop's backoff once the aborted receive fails.
        if (e.IsAvailable) ScheduleNetProbe("network available");
    }

    private void OnNetworkAddressChanged(object? sender, EventArgs e)
    {
        // Address changes while the socket is open are ignored, so an active connection is never
        // torn down by them.
        if (IsConnected) return;
        ScheduleNetProbe("network address changed");
    }

    private void ScheduleNetProbe(string reason)
    {
        // 토큰으로 디바운스: 짧은 윈도 안에 여러 변경이 오면 가장 마지막 것만 probe 한다. 이미 연결됐
        // 으면 연결을 건드리지 않고 복귀(Wi-Fi online→offline→online 류 플랩 방어).
        int token = Interlocked.Increment(ref _netProbeToken);
        // Example: three changes arrive within 2 s and take tokens 1, 2 and 3. Only the task
        // holding 3 still matches after its delay, so one reconnect results.
        _ = Task.Run(async () =>
        {
            await Task.Delay(NetProbeDebounceMs).ConfigureAwait(false);
            if (Volatile.Read(ref _netProbeToken) != token) return;
            if (IsConnected)
            {
                Log.Debug("WS network probe skipped — already connected ({Reason})", reason);
                return;
            }
            Log.Information("WS network probe — reconnecting ({Reason})", reason);
            // ReconnectAsync waits for the lifecycle gate and returns early if the session has
            // ended, so a probe racing a stop or Dispose does nothing.
            try { await ReconnectAsync().ConfigureAwait(false); }
            catch (Exception ex) { Log.Warning(ex, "WS network probe reconnect failed"); }
        });
    }

    /// <summary>
    /// With the default true this ends the session: sequences are cleared and the latch is set.
    /// With false, the sequence is kept so the next connection can resume.
    /// </summary>
    public async Task StopAsync(bool resetSequence = true)
    {
        await _lifecycleGate.WaitAsync().ConfigureAwait(false);
        try
        {
            await StopCoreAsync(resetSequence).ConfigureAwait(false);
        }
        finally
        {
            _lifecycleGate.Release();
        }
    }

    private async Task StopCoreAsync(bool resetSequence)
    {
        if (resetSequence)
        {
            // 도착한 낡은 프레임이 소켓 종료 전 연결된 서비스를 재시작하지 않도록 즉시 막는다.
            _sessionEnded = true;
            // After this increment, any envelope still emitted from the old socket carries a
            // generation different from the one its connection had.
            Interlocked.Increment(ref _connectionGeneration);
        }

        var cts = _loopCts;
        _loopCts = null;
        // Cancel comes before close so the loop returns instead of treating the close as a reason
        // to reconnect.
        try { cts?.Cancel(); } catch { }

        var socket = _socket;
        // Only an open socket gets a close handshake. In any other state the loop's finally
        // disposes it.
        if (socket != null && socket.State == WebSocketState.Open)
        {
            try
            {
                await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "shutdown", CancellationToken.None).ConfigureAwait(false);
            }
            catch { }
        }

        var loop = _receiveLoop;
        if (loop is not null)
        {
            // Waits up to 3 s. A timeout or a loop fault is swallowed so stopping never throws
            // from here.
            try { await loop.WaitAsync(TimeSpan.FromSeconds(3)).ConfigureAwait(false); } catch { }
        }
        _receiveLoop = null;

        if (resetSequence)
        {
            // With both at zero, BuildResumeFrame returns null, so the next connection sends no
            // resume frame.
            Interlocked.Exchange(ref _lastSequence, 0);
            Interlocked.Exchange(ref _lastAckedSequence, 0);
        }

        try { cts?.Dispose(); } catch { }
    }

    /// <summary>
    /// Stops without clearing sequences and starts a new loop at once, so the new socket sends a
    /// resume frame. The current backoff value carries over, because the latch is not set here.
    /// </summary>
    public async Task ReconnectAsync()
    {
        await _lifecycleGate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_sessionEnded)
            {
                Log.Debug("WS reconnect skipped — session ended");
                return;
            }

            await StopCoreAsync(resetSequence: false).ConfigureAwait(false);
            StartCore();
        }
        finally
        {
            _lifecycleGate.Release();
        }
    }

    public async Task SendRawAsync(string json, CancellationToken ct = default)
    {
        var socket = _socket;
        // When no socket is open the frame is silently dropped. Nothing is queued or thrown.
        if (socket is null || socket.State != WebSocketState.Open) return;
        await SendTextAsync(socket, json, ct).ConfigureAwait(false);
    }

    private async Task SendTextAsync(ClientWebSocket socket, string json, CancellationToken ct)
    {
        // Encoding happens before waiting on the gate, so the gate is held only for the send
        // itself.
        var bytes = Encoding.UTF8.GetBytes(json);
        // If ct is cancelled while waiting, OperationCanceledException is thrown and nothing is
        // sent.
        await _sendGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, endOfMessage: true, ct).ConfigureAwait(false);
        }
        finally
        {
            _sendGate.Release();
        }
    }

    // 연결 → 인증 → resume → 수신을 반복하는 outer loop. 끊기면 백오프 뒤 다시 붙는다.
    private async Task LoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            ClientWebSocket? socket = null;
            bool connected = false;
            TraceScope? connectSpan = null;
            DateTime? connectedAt = null;
            try
            {
                // Waiting out a pending rotation keeps auth from using a token that is about to be
                // replaced.
                await _tokens.WaitForPendingRotationAsync().ConfigureAwait(false);
                string? token = _tokens.CurrentToken;
                if (string.IsNullOrWhiteSpace(token))
                {
                    Log.Debug("WebSocket connect deferred — session token not ready");
                    // `continue` skips the backoff step, so waiting for a token never grows the
                    // backoff.
                    await Task.Delay(NoTokenRetryMs, ct).ConfigureAwait(false);
                    continue;
                }

                socket = new ClientWebSocket();
                socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(30);
                socket.Options.KeepAliveTimeout = TimeSpan.FromSeconds(KeepAliveTimeoutSeconds);
                // Published before connecting so a network-loss Abort can also interrupt the
                // handshake.
                _socket = socket;

                connectSpan = LanreraTrace.Continue("ws.connect", LanreraTrace.NewTraceId(), null);
                try
                {
                    // Trace headers are optional. Failing to set them only logs, and the
                    // connection proceeds.
                    socket.Options.SetRequestHeader("traceparent", LanreraTrace.HeaderValue(connectSpan));
                    socket.Options.SetRequestHeader("X-Lanrera-App-Session", AppErrorObservability.TelemetryAppSessionId);
                }
                catch (Exception ex)
                {
                    Log.Debug("WebSocket trace headers skipped — {Err}", ex.GetType().Name);
                }

                await socket.ConnectAsync(_opts.Uri, ct).ConfigureAwait(false);
                // The generation changes once the handshake succeeds, before auth, so every
                // envelope from this socket carries the new value.
                Interlocked.Increment(ref _connectionGeneration);
                // Auth must go first on the new socket, and the resume frame follows it through
                // the same send gate.
                await SendTextAsync(socket, WsProtocol.AuthFrame(token), ct).ConfigureAwait(false);

                // Example: if the highest agent_stream sequence received was 120, the resume frame
                // carries 120. If nothing was received (0), no resume frame is sent.
                long resumeSequence = Interlocked.Read(ref _lastSequence);
                var resumeFrame = BuildResumeFrame(resumeSequence);
                if (resumeFrame is not null)
                {
                    await SendTextAsync(socket, resumeFrame, ct).ConfigureAwait(false);
                    Log.Information("WS reconnect frame sent (last_sequence={Seq})", resumeSequence);
                }

                connected = true;
                connectSpan.Dispose();
                connectSpan = null;
                // Connected is announced after auth and resume have been sent, not after the
                // server acknowledges auth.
                _bus.Publish(new WebSocketConnectionChanged(true));
                Log.Information("WebSocket connected: {Uri}", _opts.Uri);
                var openedAt = DateTime.UtcNow;
                connectedAt = openedAt;

                var exit = await ReceiveLoopAsync(socket, ct).ConfigureAwait(false);
                // Example: a connection that lasted 45 s resets the wait to 1000 ms. One that
                // lasted 10 s keeps the grown value, and it doubles again after the next wait.
                if (DateTime.UtcNow - openedAt >= TimeSpan.FromMilliseconds(HealthyDwellMs))
                {
                    Volatile.Write(ref _backoffMs, InitialBackoffMs);
                }

                // A takeover ends the loop for good, and the finally below still runs before
                // returning. EndTakenOverSessionAsync runs on the thread pool without being
                // awaited.
                if (exit == LoopExit.TakenOver)
                {
                    _sessionEnded = true;
                    Log.Warning("WebSocket closed — 같은 기기 번호로 다른 연결이 붙었다(4005). 다시 붙지 않고 세션을 끝낸다");
                    _ = Task.Run(() => _tokens.EndTakenOverSessionAsync());
                    return;
                }

                if (exit == LoopExit.SessionInvalid)
                {
                    // 붙은 뒤 토큰이 바뀌었으면 닫힌 소켓의 토큰만 낡은 것이라 갱신 없이 다시 붙는다.
                    if (!string.Equals(token, _tokens.CurrentToken, StringComparison.Ordinal))
                    {
                        Log.Information("WebSocket closed with session-fatal code — 붙은 뒤 토큰이 바뀌었다. 갱신 없이 현재 토큰으로 재접속");
                        Volatile.Write(ref _backoffMs, InitialBackoffMs);
                    }
                    else
                    {
                        Log.Warning("WebSocket closed with session-fatal code — revalidating session before reconnect");
                        try
                        {
                            await _tokens.RefreshSessionAsync(ct).ConfigureAwait(false);
                        }
                        catch (Exception ex)
                        {
                            Log.Warning(ex, "Session refresh after WS close failed");
                        }
                        Volatile.Write(ref _backoffMs, SessionRetryMs);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation means stop was requested. Returning skips the backoff wait, but the
                // finally still cleans up.
                connectSpan?.SetStatus("cancelled", "cancelled");
                connectSpan?.Dispose();
                return;
            }
            catch (Exception ex)
            {
                // A span still open means the failure happened before the connection was fully set
                // up, so that attempt is marked failed.
                if (connectSpan != null)
                {
                    connectSpan.Fail(ex.GetType().Name);
                    connectSpan.Dispose();
                    connectSpan = null;
                }
                // connectedAt is set only after a full setup, so a receive error that ends a long,
                // healthy connection resets the backoff just as a clean close does.
                if (connectedAt is { } at && DateTime.UtcNow - at >= TimeSpan.FromMilliseconds(HealthyDwellMs))
                {
                    Volatile.Write(ref _backoffMs, InitialBackoffMs);
                }
                Log.Warning(ex, "WebSocket loop error — reconnecting in {Ms}ms", Volatile.Read(ref _backoffMs));
            }
            finally
            {
                // Any open partial_text run is closed with the label "disconnect", or "idle" if it
                // had already gone quiet for 30 s.
                FlushPartialRun("disconnect");
                if (connected)
                {
                    _bus.Publish(new WebSocketConnectionChanged(false));
                }
                // The field is cleared only if it still holds this loop's socket, so a newer
                // loop's socket is never nulled.
                if (ReferenceEquals(_socket, socket))
                {
                    _socket = null;
                }
                try { socket?.Dispose(); } catch { }
            }

            if (ct.IsCancellationRequested) return;

            // Example: the wait is 4000, and after it 8000 is stored. The doubling comes after the
            // wait, so a reset value is used once in full.
            int delayMs = Volatile.Read(ref _backoffMs);
            try
            {
                await Task.Delay(delayMs, ct).ConfigureAwait(false);
            }
            catch
            {
                return;
            }
            Volatile.Write(ref _backoffMs, Math.Min(delayMs * 2, MaxBackoffMs));
        }
    }

    /// <summary>
    /// Returns why the socket ended. Receive errors and cancellation are thrown to LoopAsync rather
    /// than converted to a LoopExit.
    /// </summary>
    private async Task<LoopExit> ReceiveLoopAsync(ClientWebSocket socket, CancellationToken ct)
    {
        var chunk = new byte[ReceiveChunkBytes];
        var segment = new ArraySegment<byte>(chunk);
        using var assembled = new MemoryStream(ReceiveChunkBytes);

        while (socket.State == WebSocketState.Open && !ct.IsCancellationRequested)
        {
            // The one stream is reused for every message, so its length is reset before each one.
            assembled.SetLength(0);
            bool oversize = false;
            WebSocketReceiveResult result;
            do
            {
                result = await socket.ReceiveAsync(segment, ct).ConfigureAwait(false);

                if (result.MessageType == WebSocketMessageType.Close)
                {
                    // A close with no status is treated as code 0, which is neither a takeover nor
                    // session-fatal, so it ends as Closed.
                    var status = (int)(result.CloseStatus ?? 0);
                    Log.Information("WebSocket closed by server (code={Code}, reason={Reason})", status, result.CloseStatusDescription ?? string.Empty);
                    if (status == 4000)
                    {
                        Log.Error("WebSocket auth handshake timed out (close 4000) — auth frame was not accepted");
                    }
                    // 같은 기기 번호로 다른 연결이 붙으면 서버가 이전 소켓을 닫는다 — 이 경우는
                    // 재연결하지 않고 세션을 끝내도록 따로 구분한다.
                    if (WsProtocol.IsSessionTakenOverClose(status))
                    {
                        return LoopExit.TakenOver;
                    }
                    return WsProtocol.IsSessionFatalClose(status) ? LoopExit.SessionInvalid : LoopExit.Closed;
                }

                // Example: with 8 MiB already stored and another 16 KiB read, the message is
                // flagged oversize. Later reads are discarded until EndOfMessage.
                if (!oversize)
                {
                    if (assembled.Length + result.Count > MaxMessageBytes)
                    {
                        oversize = true;
                    }
                    else
                    {
                        assembled.Write(chunk, 0, result.Count);
                    }
                }
            }
            while (!result.EndOfMessage);

            if (oversize)
            {
                Log.Warning("WS message dropped — exceeds {Max} bytes", MaxMessageBytes);
                continue;
            }
            // A text message with no payload is skipped without dispatching.
            if (assembled.Length == 0) continue;

            string text;
            try
            {
                // GetBuffer avoids a copy. The length argument limits decoding to the bytes
                // actually written, since the buffer may be larger.
                text = Encoding.UTF8.GetString(assembled.GetBuffer(), 0, (int)assembled.Length);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "WS message UTF-8 decode failed");
                continue;
            }

            Dispatch(text);
        }

        // 정상 종료(서버 1000)는 LoopAsync가 재연결 경로로 처리한다.
        return LoopExit.Closed;
    }

    /// <summary>
    /// For typed envelopes the order matters: the sequence is tracked before the ACK check so the
    /// check sees this frame, and Emit comes last so subscribers run after the ACK decision.
    /// </summary>
    private void Dispatch(string text)
    {
        var typed = WsProtocol.Parse(text);
        if (typed is not null)
        {
            // push 트레이스: 서버 traceparent가 있으면 그 trace 아래 ws.{type} span 으로 처리한다.
            using var push = BeginPushSpan(typed);
            TraceAgentStream(typed);
            TrackSequence(ref _lastSequence, typed);
            MaybeSendAck(typed);
            Emit(typed);
            return;
        }
        if (WsProtocol.IsAuthAck(text))
        {
            Log.Information("WebSocket auth acknowledged by server");
            // The server's auth acknowledgement is not a typed envelope, so a synthetic one is
            // emitted to let subscribers see it.
            Emit(WsProtocol.AuthSuccessEnvelope());
        }
        else
        {
            Log.Debug("WS frame ignored (not a typed JSON envelope), len={Len}", text.Length);
        }
    }

    // push 수신 트레이스를 연다. traceparent가 없거나 잘못된 값이면 null — 수신 처리는 그대로 진행한다.
    internal static TraceScope? BeginPushSpan(WsEnvelope typed)
    {
        try
        {
            // Called with the envelope's own traceparent. Any failure becomes null and the frame
            // is still processed.
            return LanreraTrace.TryParseTraceParent(typed.TraceParent, out var traceId, out var parentId)
                ? LanreraTrace.Continue($"ws.{typed.Type}", traceId, parentId)
                : null;
        }
        catch
        {
            return null; // 트레이스 추출 실패는 소켓 수신을 막지 않는다
        }
    }

    // agent_stream 봉투 수신을 기록한다.
    // partial_text 청크 묶음 요약: 청크마다 찍으면 수십 줄/초라 쓸모가 없다. 파트마다 하나로 묶어
    // 첫 청크에서 시작을, 묶음이 끊길 때(다음 신호·30초 침묵) 합계 한 줄을 찍는다.
    private void TraceAgentStream(WsEnvelope envelope)
    {
        try
        {
            // Only agent_stream envelopes are logged. A missing or non-string event becomes
            // "(none)", and a missing or non-integer sequence becomes -1.
            if (!string.Equals(envelope.Type, "agent_stream", StringComparison.Ordinal)) return;

            var payload = envelope.Payload;
            var agentEvent = payload.ValueKind == JsonValueKind.Object
                && payload.TryGetProperty("event", out var eventElement)
                && eventElement.ValueKind == JsonValueKind.String
                ? eventElement.GetString() ?? "(none)"
                : "(none)";
            long sequence = (payload.ValueKind == JsonValueKind.Object
                && payload.TryGetProperty("sequence", out var sequenceElement)
                && sequenceElement.ValueKind == JsonValueKind.Number
                && sequenceElement.TryGetInt64(out var parsed))
                ? parsed
                : -1;

            if (string.Equals(agentEvent, "partial_text", StringComparison.Ordinal))
            {
                long nowTicks = Stopwatch.GetTimestamp();
                PartialRunSummary? staleRun = null;
                bool started;
                lock (_partialRunGate)
                {
                    // Example: chunks arrive at t=0, 1 and 2 s, then the next at t=40 s. The old
                    // run is logged as 3 chunks, 2000 ms, end "idle", and a new run starts at the
                    // t=40 chunk.
                    if (_partialChunks > 0
                        && Stopwatch.GetElapsedTime(_partialLastTicks, nowTicks) > PartialRunIdleGap)
                    {
                        staleRun = TakePartialRunLocked("idle");
                    }
                    started = _partialChunks == 0;
                    if (started) { _partialFirstSeq = sequence; _partialStartTicks = nowTicks; }
                    _partialChunks++;
                    _partialLastSeq = sequence;
                    _partialLastTicks = nowTicks;
                }
                // Logging happens outside the lock so Serilog calls never hold up other threads
                // waiting on _partialRunGate.
                if (staleRun is { } s) LogPartialRunEnd(s);
                if (started) Log.Information("WS agent_stream partial_text stream started (seq={Seq})", sequence);
                return;
            }

            // Any other agent_stream event ends the open run, using that event's name as the end
            // label.
            FlushPartialRun(agentEvent);
            Log.Information("WS agent_stream received (event={Event}, seq={Seq})", agentEvent, sequence);
        }
        catch
        {
            // 로그 보조 — 스트림 수신 경로를 막지 않는다.
        }
    }

    /// <summary>
    /// The caller must hold _partialRunGate. Resetting only the count is enough, because the next
    /// chunk rewrites the first-sequence and start fields.
    /// </summary>
    private PartialRunSummary? TakePartialRunLocked(string end)
    {
        if (_partialChunks == 0) return null;
        var s = new PartialRunSummary(
            _partialChunks,
            (long)Stopwatch.GetElapsedTime(_partialStartTicks, _partialLastTicks).TotalMilliseconds,
            _partialFirstSeq,
            _partialLastSeq,
            end);
        _partialChunks = 0;
        return s;
    }

    // 묶음 요약을 현재 시각 기준으로 마감한다. 마지막 청크 뒤 30초가 지났으면 "idle"로 기록하고,
    // 그렇지 않으면 끝난 경로(다음 신호·disconnect)의 라벨로 합계 한 줄을 남긴다.
    private void FlushPartialRun(string end)
    {
        try
        {
            PartialRunSummary? run;
            lock (_partialRunGate)
            {
                // A run is labelled "idle" here when its last chunk is more than 30 s old at flush
                // time, whatever label the caller passed in.
                if (_partialChunks > 0
                    && Stopwatch.GetElapsedTime(_partialLastTicks) > PartialRunIdleGap)
                {
                    end = "idle";
                }
                run = TakePartialRunLocked(end);
            }
            if (run is { } s) LogPartialRunEnd(s);
        }
        catch
        {
            // 로그 보조 — 가시화 경로를 막지 않는다.
        }
    }

    /// <summary>
    /// Writes one summary line per run, giving the chunk count, the span in ms, the sequence range
    /// and how the run ended.
    /// </summary>
    private static void LogPartialRunEnd(PartialRunSummary s)
    {
        Log.Information("WS agent_stream partial_text stream ended (chunks={Chunks}, ms={Ms}, seq={FirstSeq}~{LastSeq}, end={End})",
            s.Chunks, s.Ms, s.FirstSeq, s.LastSeq, s.End);
    }

    // 수신 최고 순번 갱신. 본문·순번 판독이 실패하면 갱신하지 않는다 — 누락 프레임은 재접속
    // resume으로 replay 된다.
    internal static void TrackSequence(ref long lastSequence, WsEnvelope envelope)
    {
        // Only agent_stream envelopes with an object payload and an integer "sequence" advance the
        // counter. Anything else leaves it unchanged.
        if (!string.Equals(envelope.Type, "agent_stream", StringComparison.Ordinal)) return;
        if (envelope.Payload.ValueKind != JsonValueKind.Object) return;
        if (!envelope.Payload.TryGetProperty("sequence", out var seqElement)) return;
        if (seqElement.ValueKind != JsonValueKind.Number || !seqElement.TryGetInt64(out var sequence)) return;

        // 역행 갱신 금지(CompareExchange 단조 증가).
        long current;
        // Compare-and-swap retry loop. Example: current 50 and incoming 48 returns at once;
        // incoming 52 is stored unless another thread changed the value meanwhile, in which case
        // it rereads and compares again.
        do
        {
            current = Interlocked.Read(ref lastSequence);
            if (sequence <= current) return;
        }
        while (Interlocked.CompareExchange(ref lastSequence, sequence, current) != current);
    }

    // 재접속 인증 뒤 전송하는 resume 프레임(replay backfill).
    // 0(수신 없음)이면 생략 — 빈 프레임을 보내지 않는다.
    internal static string? BuildResumeFrame(long lastSequence)
        => lastSequence <= 0 ? null : WsProtocol.ReconnectFrame(lastSequence);

    // ACK 발행 판정(순수 함수): agent_stream 한정 + (partial_text는 throttle, 그 밖의 신호는
    // 즉시). 헤드라인이 마지막 ACK 이하면 안 보낸다.
    internal static bool ShouldSendAck(
        bool isAgentStream,
        bool isPartial,
        long lastSequence,
        long lastAcked,
        TimeSpan sinceLastAck,
        TimeSpan minGap)
    {
        // Example: lastSequence 10 and lastAcked 10 gives false. lastSequence 11 on a partial
        // chunk 0.4 s after the last ACK gives false, while a non-partial event at 11 gives true.
        if (!isAgentStream) return false;
        if (lastSequence <= lastAcked) return false;
        return !isPartial || sinceLastAck >= minGap;
    }

    // 수신 프레임에 대한 제어 송신 판정 + 발행(송신 경합은 한 펌프가 흡수).
    private void MaybeSendAck(WsEnvelope envelope)
    {
        try
        {
            if (!string.Equals(envelope.Type, "agent_stream", StringComparison.Ordinal)) return;
            bool isPartial = envelope.Payload.ValueKind == JsonValueKind.Object
                && envelope.Payload.TryGetProperty("event", out var eventElement)
                && eventElement.ValueKind == JsonValueKind.String
                && string.Equals(eventElement.GetString(), "partial_text", StringComparison.Ordinal);
            // The gap is measured from the last time PumpAcksAsync stamped _lastAckTicks, not from
            // the last frame received.
            var sinceLastAck = Stopwatch.GetElapsedTime(Interlocked.Read(ref _lastAckTicks));
            if (!ShouldSendAck(
                    isAgentStream: true,
                    isPartial: isPartial,
                    lastSequence: Interlocked.Read(ref _lastSequence),
                    lastAcked: Interlocked.Read(ref _lastAckedSequence),
                    sinceLastAck: sinceLastAck,
                    minGap: AckMinGap)) return;
            var socket = _socket;
            if (socket is null || socket.State != WebSocketState.Open) return;
            // If a pump is already running this returns, because that pump rereads the latest
            // sequence on each pass.
            if (Interlocked.Exchange(ref _ackSending, 1) == 1) return; // 진행 중 펌프가 재검표(소진 전 재판정)
            // Not awaited. The pump handles its own exceptions, so nothing escapes into the
            // receive loop.
            _ = PumpAcksAsync(socket); // fire-and-forget(서버는 ACK에 응답하지 않음)
        }
        catch (Exception ex)
        {
            // 판정·발행 실패가 수신 루프로 번지지 않게 삼킨다.
            Log.Debug("WS ack 판정 건너뜀 — {Kind}", ex.GetType().Name);
        }
    }

    // 송신 중 갱신된 headline까지 재검표하며 송신 — 큰 공백이어도 한 줄로 흡수된다.
    private async Task PumpAcksAsync(ClientWebSocket socket)
    {
        try
        {
            while (socket.State == WebSocketState.Open)
            {
                // Only the latest value is sent. Example: acked 10 and headline 15 produce a
                // single ACK for 15, with no frames for 11 to 14.
                long headline = Interlocked.Read(ref _lastSequence);
                if (headline <= Interlocked.Read(ref _lastAckedSequence)) break;
                // The sequence is marked acked before sending, so a failed send is not retried for
                // that value. Any gap is left to replay after a resume.
                Interlocked.Exchange(ref _lastAckedSequence, headline);
                Interlocked.Exchange(ref _lastAckTicks, Stopwatch.GetTimestamp());
                // CancellationToken.None keeps loop cancellation from interrupting an ACK, but a
                // closed or aborted socket still makes the send fail.
                await SendTextAsync(socket, WsProtocol.AckFrame(headline), CancellationToken.None).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            // 실패해도 재접속 resume 프레임으로 서버가 이후 프레임을 replay 한다.
            Log.Debug("WS ack 송신 실패(무시 — 서버는 요청한 순번 뒤를 replay 한다) — {Kind}", ex.GetType().Name);
        }
        finally
        {
            // The flag is cleared before the recheck. Exchange returning 0 makes sure only one of
            // this restart or a concurrent MaybeSendAck starts the next pump.
            Interlocked.Exchange(ref _ackSending, 0);
            // 판정~플래그 해제 사이 도착분을 놓치지 않도록 소진 재확인.
            if (socket.State == WebSocketState.Open
                && Interlocked.Read(ref _lastSequence) > Interlocked.Read(ref _lastAckedSequence)
                && Interlocked.Exchange(ref _ackSending, 1) == 0)
            {
                _ = PumpAcksAsync(socket);
            }
        }
    }

    private void Emit(WsEnvelope envelope)
    {
        try
        {
            // The `with` copy stamps the generation current at emit time. A subscriber's exception
            // is logged here so the receive loop continues.
            _broadcast.OnNext(envelope with { Generation = ConnectionGeneration });
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "WS broadcast subscriber threw (type={Type})", envelope.Type);
        }
    }

    /// <summary>
    /// Does not wait for the loop. It cancels the loop, disposes the socket so a pending receive
    /// fails, and disposes the subject.
    /// </summary>
    public void Dispose()
    {
        // 알림 해제 전에 종료 래치를 세워 진행 중인 재접속을 막는다.
        _sessionEnded = true;
        if (_netSubscribed)
        {
            _netSubscribed = false;
            try { NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged; } catch { }
            try { NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged; } catch { }
        }
        // 진행 중 probe(NetworkChange ScheduleNetProbe)가 대기 중인 채 창이 닫히면 곧이어 재연결할 수 있어 토큰을 올려 무효화한다.
        Interlocked.Increment(ref _netProbeToken);
        // Cancelling stops the loop's reconnect wait, and the finally in LoopAsync still publishes
        // the disconnect.
        try { _loopCts?.Cancel(); } catch { }
        try { _socket?.Dispose(); } catch { }
        try { _broadcast.Dispose(); } catch { }
    }

    /// <summary>
    /// Closed leads to an ordinary backoff reconnect, SessionInvalid chooses between refreshing the
    /// session and retrying with the current token, and TakenOver ends the session without
    /// reconnecting.
    /// </summary>
    private enum LoopExit
    {
        Closed,
        SessionInvalid,
        TakenOver,
    }
}
