/*
 * Events from the observability pipeline enter through Send. Without consent, errors are held for
 * a one-time send prompt. With consent, they pass a repeat cap: T1 rows go straight to the
 * transport when CanFlush allows, and every other row lands in the persistent BufferSink.
 * FlushEvents then drains that sink in bulk batches, T1 first. Spans and device logs wait in
 * in-memory lists under Gate and are sent in batches of 200, with retryable failures put back at
 * the front. A 30-second timer, started by the first enqueue, releases repeat-cap summaries,
 * prunes the buffer and flushes everything. At exit, spans and logs are written to spool files
 * that the next run loads back.
 */
using System.Text.Json;
using Lanrera.Windows.AppStatus.Trace;
using Lanrera.Windows.Utilities;
using Serilog;

namespace Lanrera.Windows.AppStatus;

/// <summary>
/// 텔레메트리 송신 큐 — T1 행(<see cref="ErrorPolicy.GetTier"/>)은 곧바로 /appstatus 로, 보내지 못한 T1 과
/// T2 행은 영구 버퍼(<see cref="BufferSink"/>)에 쌓았다가 /appstatus/bulk 로, span·기기 로그는 모아서
/// /api/telemetry/spans·logs 로 보낸다.
/// 동의가 없거나 로그아웃 중이거나 401 로 잠겼거나 429 대기 중이면 보내지 않고 쌓아 둔다.
/// 로그아웃 게이트(<see cref="IsLoggingOut"/>)와 세션 세대(<see cref="SessionGeneration"/>)도 여기서 든다.
/// </summary>
public static class AppErrorSender
{
    /// <summary>
    /// Cap on errors held for the consent prompt. The 51st error pushes out the oldest.
    /// </summary>
    private const int MaxPromptRows = 50;
    private static readonly int MaxQueuedSpans = LogSendPolicy.MaxQueueSize;
    private static readonly int MaxQueuedLogs = LogSendPolicy.MaxQueueSize;
    /// <summary>
    /// Both the bulk batch size and the number of rows buffered by Send that triggers an early
    /// FlushEvents.
    /// </summary>
    private const int BulkBatch = 100;
    private const int SpanBatch = 200;
    private const int LogBatch = 200;
    private static readonly TimeSpan FlushInterval = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Guards PromptRows, Spans, Logs and _rateLimitedUntil.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Lazy, so the transport is created on first use.
    /// </summary>
    private static readonly Lazy<HttpEventsTransport> Transport = new(() => new HttpEventsTransport());
    private static readonly List<Dictionary<string, object>> PromptRows = new();
    private static readonly List<TraceSpanRecord> Spans = new();
    private static readonly List<DeviceLogLine> Logs = new();

    /// <summary>
    /// Stored as an int (1 = logging out) so Interlocked and Volatile can act on it.
    /// </summary>
    private static int _loggingOut;
    private static long _generation;
    /// <summary>
    /// Set on a 401 and cleared only by OnSessionValidated.
    /// </summary>
    private static volatile bool _flushLocked;
    /// <summary>
    /// MinValue means no 429 wait is active.
    /// </summary>
    private static DateTime _rateLimitedUntil = DateTime.MinValue;
    private static string? _cachedToken;
    private static Timer? _timer;
    /// <summary>
    /// Set once by EnsureStarted so the timer, consent subscription and spool load happen only once
    /// per process.
    /// </summary>
    private static int _started;
    /// <summary>
    /// 1 while a bulk batch is out, so only one FlushEvents batch is in flight at a time.
    /// </summary>
    private static int _eventsInFlight;
    private static int _bufferedSinceFlush;

    private sealed record DeviceLogLine(DateTimeOffset Ts, string Level, string Message);

    /// <summary>로그아웃·계정 삭제 teardown 진행 중 — 늦게 온 작업이 떠나는 세션을 되살리지 않게 한다.</summary>
    public static bool IsLoggingOut
    {
        get => Volatile.Read(ref _loggingOut) == 1;
        set => Volatile.Write(ref _loggingOut, value ? 1 : 0);
    }

    /// <summary>로그아웃 게이트에 들어설 때마다 하나씩 오르는 세션 세대.</summary>
    public static long SessionGeneration => Interlocked.Read(ref _generation);

    /// <summary>로그아웃 게이트를 잡는다 — 이미 잡혀 있으면 false. 잡으면 세션 세대를 올린다.</summary>
    public static bool TryEnterLoggingOut()
    {
        // Only the caller that flips 0 to 1 wins. Concurrent callers get false, and the generation
        // rises once per successful entry.
        if (Interlocked.CompareExchange(ref _loggingOut, 1, 0) != 0) return false;
        Interlocked.Increment(ref _generation);
        return true;
    }

    /// <summary>미전송 span 수.</summary>
    public static int PendingSpanCount { get { lock (Gate) return Spans.Count; } }

    private static string SpoolDirectory => Path.Combine(TelemetryRuntime.AppSupportRoot, "Logs", "TelemetrySpool");

    /// <summary>관측 파이프라인이 넘긴 이벤트를 보낸다 — 오류·크래시는 곧바로, 나머지는 모아서.</summary>
    public static void Send(ErrorEvent ev)
    {
        EnsureStarted();
        var jsonl = AppErrorObservability.Telemetry(ev).JsonlRow;
        // Copy typed for the transport; the original jsonl dictionary is kept for buffering and
        // prompts.
        var row = jsonl.ToDictionary(kv => kv.Key, kv => (object?)kv.Value);
        var isError = ev.Level is ErrorLevel.Error or ErrorLevel.Fatal;
        if (!TelemetryRuntime.TelemetryConsentGranted)
        {
            // 동의가 없으면 이벤트는 버리고, 오류는 1회 발송 안내를 위해 잡아 둔다.
            if (!isError) return;
            lock (Gate)
            {
                PromptRows.Add(jsonl);
                if (PromptRows.Count > MaxPromptRows) PromptRows.RemoveAt(0);
            }
            // The prompt gets only this row; PromptRows holds up to 50 rows for OnConsentChanged
            // to send after consent.
            TelemetryConsentAlert.RequestOneTimeSend(ErrorCodes.Wire(ev.Code),
                new List<Dictionary<string, object>> { jsonl });
            return;
        }
        // 같은 오류의 되풀이는 10분 칸마다 몇 건만 보내고, 닫힌 칸의 요약 줄은 묶음으로 보낸다.
        var admitted = ErrorRepeatCap.Shared.Admit(jsonl, DateTime.UtcNow, out var summaries);
        QueueRows(summaries);
        if (!admitted) return;
        var tier = ErrorPolicy.GetTier(ev.Code, ev.Level, ev.Stage);
        if (tier == ErrorPolicy.Tier.T1 && CanFlush())
        {
            // Generation at send time. The predicate given to the transport is true only while no
            // logout is under way and no new logout gate has been entered since.
            var gen = SessionGeneration;
            // 429 는 전송부가 보관하지 않고 기다림만 넘긴다 — 그 행은 버퍼에 두었다가 기다림이 끝나면 묶음으로 보낸다.
            Transport.Value.SendRow(row, TokenProvider, ok => { if (!ok && IsRateLimited()) Buffer(jsonl, tier); },
                () => !IsLoggingOut && SessionGeneration == gen);
            return;
        }
        // T2 rows, and T1 rows that could not be sent right away because CanFlush said no.
        Buffer(jsonl, tier);
        // 한 묶음만큼 쌓이면 주기를 기다리지 않고 보낸다.
        if (Interlocked.Increment(ref _bufferedSinceFlush) >= BulkBatch)
            FlushEvents();
    }

    /// <summary>버퍼 파일의 계정 칸 — 계정 해시(앞 16자), 로그인 전이면 "anonymous".</summary>
    private static string BufferAccount => TelemetryRuntime.AccountIdHash is { Length: > 0 } h ? h : "anonymous";

    private static void Buffer(Dictionary<string, object> row, ErrorPolicy.Tier tier)
    {
        // Append returns null when it cannot write; the row is then dropped, and the reason is
        // logged at debug level.
        if (BufferSink.Shared.Append(row, tier, BufferAccount, out var failure) is null)
            Log.Debug("[Telemetry] 버퍼에 못 씀 — {Failure}", failure ?? "-");
    }

    private static void QueueRows(List<Dictionary<string, object>> rows)
    {
        // Repeat-cap summary rows, and prompt rows released after consent, always go to the buffer
        // as T1.
        foreach (var r in rows) Buffer(r, ErrorPolicy.Tier.T1);
    }

    /// <summary>같은 코드가 성공으로 끝났으면 그 코드의 1회 발송 안내 대기 행을 거둔다.</summary>
    public static void CancelPendingPrompt(ErrorCode code)
    {
        var wire = ErrorCodes.Wire(code);
        // Matches the wire code stored under "code"; rows with a missing or non-string code are
        // kept.
        lock (Gate) PromptRows.RemoveAll(r => r.GetValueOrDefault("code") as string == wire);
    }

    /// <summary><see cref="TraceSpanBuffer"/> 가 남기기로 한 span 묶음을 받는다.</summary>
    public static void EnqueueSpans(IReadOnlyList<TraceSpanRecord> spans)
    {
        if (spans.Count == 0) return;
        EnsureStarted();
        bool flush;
        lock (Gate)
        {
            Spans.AddRange(spans);
            // Over the cap, the oldest spans are dropped from the front.
            if (Spans.Count > MaxQueuedSpans) Spans.RemoveRange(0, Spans.Count - MaxQueuedSpans);
            flush = Spans.Count >= SpanBatch;
        }
        // Called outside the lock, because FlushSpans takes Gate itself.
        if (flush) FlushSpans();
    }

    /// <summary>기기 로그 한 줄을 받는다(<c>DeviceLogForwardSink</c>).</summary>
    public static void EnqueueDeviceLog(DateTimeOffset ts, string level, string message)
    {
        EnsureStarted();
        bool flush;
        lock (Gate)
        {
            Logs.Add(new DeviceLogLine(ts, level, message));
            if (Logs.Count > MaxQueuedLogs) Logs.RemoveRange(0, Logs.Count - MaxQueuedLogs);
            flush = Logs.Count >= LogBatch;
        }
        if (flush) FlushLogs();
    }

    /// <summary>쌓인 이벤트·span·기기 로그를 지금 보낸다.</summary>
    public static void FlushImmediately()
    {
        FlushEvents();
        FlushSpans();
        FlushLogs();
    }

    /// <summary>화면 전환 시 이벤트만 보낸다.</summary>
    public static void FlushEventsOnScreenChange() => FlushEvents();

    public static void OnNetworkRestored() => FlushImmediately();

    public static void OnAppBecameActive() => FlushImmediately();

    /// <summary>401 을 받으면 세션이 다시 검증될 때까지 보내지 않는다.</summary>
    public static void LockFlushUntilSessionValidated()
    {
        // Only the first 401 sets the lock and logs; later ones return early.
        if (_flushLocked) return;
        _flushLocked = true;
        Log.Information("[Telemetry] 401 — 세션 재검증까지 전송 잠금");
    }

    /// <summary>세션 검증 성공 — 잠금을 풀고 밀린 것을 보낸다.</summary>
    public static void OnSessionValidated()
    {
        _flushLocked = false;
        InvalidateCachedToken();
        FlushImmediately();
    }

    /// <summary>429 — 서버가 준 초만큼 보내지 않고, 지나면 다시 보낸다.</summary>
    public static void ScheduleRateLimitRetry(double seconds)
    {
        // Waits at least one second, so 0.2 becomes 1 s.
        var wait = TimeSpan.FromSeconds(Math.Max(1, seconds));
        lock (Gate)
        {
            var until = DateTime.UtcNow + wait;
            // Only a later deadline schedules a retry. For example, after a 30 s wait, a 10 s wait
            // that ends sooner is ignored.
            if (until <= _rateLimitedUntil) return;
            _rateLimitedUntil = until;
        }
        // Fire-and-forget. When it fires, CanFlush compares the clock against the deadline again,
        // so a later deadline set meanwhile still holds.
        _ = Task.Run(async () =>
        {
            await Task.Delay(wait).ConfigureAwait(false);
            FlushImmediately();
        });
    }

    /// <summary>세션 토큰이 바뀌었거나 지워졌다 — 다음 전송이 새로 읽는다.</summary>
    public static void InvalidateCachedToken() => Volatile.Write(ref _cachedToken, null);

    /// <summary>종료·크래시 직전 — 열린 root 와 밀린 span 을 파일로 남겨 다음 실행이 보낸다.</summary>
    public static void PersistSpansForExit(string code, int timeoutMs)
    {
        // Negative timeouts become zero. The same timeout is used for the span drain and the lock
        // wait.
        var timeout = TimeSpan.FromMilliseconds(Math.Max(0, timeoutMs));
        var drained = TraceSpanBuffer.Shared.DrainForExit(code, timeout);
        List<TraceSpanRecord> all;
        // If Gate is busy past the timeout, neither the queued nor the drained spans are written.
        if (!Monitor.TryEnter(Gate, timeout)) return;
        try
        {
            all = Spans.ToList();
            all.AddRange(drained);
            Spans.Clear();
        }
        finally { Monitor.Exit(Gate); }
        // A spool file is written only when there is at least one span.
        if (all.Count > 0) WriteSpool("spans", SpansJson(all));
    }

    /// <summary>종료·크래시 직전 — 밀린 기기 로그를 파일로 남겨 다음 실행이 보낸다.</summary>
    public static void PersistDeviceLogsForExit(int timeoutMs)
    {
        List<DeviceLogLine> all;
        if (!Monitor.TryEnter(Gate, TimeSpan.FromMilliseconds(Math.Max(0, timeoutMs)))) return;
        try
        {
            all = Logs.ToList();
            Logs.Clear();
        }
        finally { Monitor.Exit(Gate); }
        if (all.Count > 0) WriteSpool("logs", LogsJson(all));
    }

    /// <summary>정상 종료 직전 — 주기 전송을 멈추고 남은 span·기기 로그를 파일로 남긴다.</summary>
    public static void PrepareForTermination()
    {
        // Exchange makes the timer disposal happen once even if termination is prepared twice.
        Interlocked.Exchange(ref _timer, null)?.Dispose();
        // Releases all summary rows into the buffer before the last event flush so they are not
        // held only in memory.
        QueueRows(ErrorRepeatCap.Shared.DrainAll());
        FlushEvents();
        PersistSpansForExit(TraceSpanBuffer.AppExitCode, 1000);
        PersistDeviceLogsForExit(1000);
    }

    /// <summary>동의 해제 — 쌓인 모든 것을 버린다.</summary>
    public static void PurgeAllBuffers()
    {
        int n;
        lock (Gate)
        {
            n = PromptRows.Count;
            PromptRows.Clear();
        }
        // The logged count covers prompt rows plus whatever the observability buffers report as
        // purged.
        n += AppErrorObservability.PurgeBuffers();
        BufferSink.Shared.PurgeAll();
        ErrorRepeatCap.Shared.Clear();
        PurgeSpans();
        PurgeDeviceLogs();
        Log.Information("[Telemetry] 버퍼 폐기 — 이벤트 {Count}건", n);
    }

    public static void PurgeSpans()
    {
        lock (Gate) Spans.Clear();
        DeleteSpool("spans");
    }

    public static void PurgeDeviceLogs()
    {
        lock (Gate) Logs.Clear();
        DeleteSpool("logs");
    }

    private static string? TokenProvider()
    {
        var token = Volatile.Read(ref _cachedToken);
        if (!string.IsNullOrEmpty(token)) return token;
        // A null or empty token is stored but fails the check above, so every later call reads the
        // runtime again until a real token appears.
        token = TelemetryRuntime.SessionTokenSync;
        Volatile.Write(ref _cachedToken, token);
        return token;
    }

    private static bool IsRateLimited()
    {
        lock (Gate) return DateTime.UtcNow < _rateLimitedUntil;
    }

    private static bool CanFlush()
    {
        if (IsLoggingOut || _flushLocked || !TelemetryRuntime.TelemetryConsentGranted) return false;
        if (!AppErrorObservability.IsNetworkReachable) return false;
        // Read under Gate because ScheduleRateLimitRetry writes the deadline under Gate.
        lock (Gate) return DateTime.UtcNow >= _rateLimitedUntil;
    }

    private static void EnsureStarted()
    {
        if (Interlocked.Exchange(ref _started, 1) != 0) return;
        // First tick after 30 s, then every 30 s. An exception in one tick is swallowed, and the
        // next tick tries again.
        _timer = new Timer(_ =>
        {
            try
            {
                QueueRows(ErrorRepeatCap.Shared.DrainEnded(DateTime.UtcNow));
                BufferSink.Shared.PurgeExpiredT2();
                BufferSink.Shared.PurgeOverflow(BufferAccount);
                FlushImmediately();
            }
            catch { /* 다음 주기에 다시 */ }
        }, null, FlushInterval, FlushInterval);
        // Subscribed once, because this code runs only for the first caller.
        TelemetryRuntime.ConsentChanged += OnConsentChanged;
        // The spool load runs on the thread pool so the first Send does not wait on disk.
        _ = Task.Run(LoadSpool);
    }

    /// <summary>동의하면 안내를 기다리던 오류 행을 보낸다.</summary>
    private static void OnConsentChanged(bool granted)
    {
        // Only a grant acts here; withdrawal is handled by PurgeAllBuffers.
        if (!granted) return;
        List<Dictionary<string, object>> rows;
        lock (Gate)
        {
            rows = PromptRows.ToList();
            PromptRows.Clear();
        }
        // Held rows enter the buffer as T1, and a flush is tried only if any existed.
        QueueRows(rows);
        if (rows.Count > 0) FlushEvents();
    }

    /// <summary>버퍼의 T1 먼저, 남는 자리에 T2 를 한 묶음 보낸다 — 보냈으면 ack, 못 보냈으면 버퍼에 남는다.</summary>
    private static void FlushEvents()
    {
        if (!CanFlush()) return;
        // 한 번에 한 묶음만 — 아직 ack 되지 않은 같은 행을 두 번 읽어 보내지 않게.
        if (Interlocked.Exchange(ref _eventsInFlight, 1) != 0) return;
        // The counter resets as a batch starts, so the next 100 rows buffered by Send trigger
        // another flush.
        Volatile.Write(ref _bufferedSinceFlush, 0);
        var sink = BufferSink.Shared;
        // The hold is released once: by the send callback after sending starts, otherwise by the
        // finally block below.
        var hold = sink.HoldCoordinates();
        var sending = false;
        try
        {
            var batch = sink.FetchBatch(ErrorPolicy.Tier.T1, BulkBatch);
            // T2 only fills what T1 leaves free. For example, 70 T1 rows leave room for up to 30
            // T2 rows.
            if (batch.Count < BulkBatch) batch.AddRange(sink.FetchBatch(ErrorPolicy.Tier.T2, BulkBatch - batch.Count));
            if (batch.Count == 0) return;
            // 묶음 전송은 거르지 않으므로 여기서 허용 필드만 남긴다(버퍼의 tier 칸도 빠진다).
            var rows = batch.Select(b => HttpEventsTransport.ApplyFieldWhitelist(b.Row.ToDictionary(kv => kv.Key, kv => (object?)kv.Value))).ToList();
            // From here the callback owns releasing the hold and clearing the in-flight flag.
            sending = true;
            Transport.Value.SendBulk(rows, TokenProvider, (ok, retryAfter) =>
            {
                try
                {
                    // Rows of a failed batch are not acked, so they remain in the buffer for a
                    // later flush.
                    if (ok) sink.Ack(batch);
                    else if (retryAfter is { } wait) ScheduleRateLimitRetry(wait);
                }
                finally
                {
                    sink.ReleaseCoordinates(hold);
                    Volatile.Write(ref _eventsInFlight, 0);
                    // Compaction runs after the hold is released and the flag cleared.
                    sink.CompactIfNeeded();
                }
            });
        }
        finally
        {
            if (!sending)
            {
                sink.ReleaseCoordinates(hold);
                Volatile.Write(ref _eventsInFlight, 0);
            }
        }
    }

    private static void FlushSpans()
    {
        if (!CanFlush()) return;
        List<TraceSpanRecord> batch;
        lock (Gate)
        {
            if (Spans.Count == 0) return;
            // Up to 200 spans are removed from the front before sending. A retryable failure puts
            // them back through Requeue.
            batch = Spans.Take(SpanBatch).ToList();
            Spans.RemoveRange(0, batch.Count);
        }
        Transport.Value.SendSpans(SpansJson(batch), TokenProvider, (status, retryAfter) =>
        {
            if (status is >= 200 and < 300) return;
            // 4xx(429 제외)는 다시 보내도 같으므로 버리고, 연결 실패·5xx·429 는 되돌려 둔다.
            if (status is >= 400 and < 500 and not 429) return;
            // Put back at the front to keep their order. If that overflows the cap, the trim also
            // removes from the front, so the oldest requeued spans go first.
            Requeue(Spans, batch, MaxQueuedSpans);
            if (retryAfter is { } wait) ScheduleRateLimitRetry(wait);
        });
    }

    private static void FlushLogs()
    {
        if (!CanFlush()) return;
        List<DeviceLogLine> batch;
        lock (Gate)
        {
            if (Logs.Count == 0) return;
            batch = Logs.Take(LogBatch).ToList();
            Logs.RemoveRange(0, batch.Count);
        }
        Transport.Value.SendLogs(LogsJson(batch), TokenProvider, (status, retryAfter) =>
        {
            if (status is >= 200 and < 300) return;
            // 4xx responses other than 429 drop the batch, as for spans.
            if (status is >= 400 and < 500 and not 429) return;
            Requeue(Logs, batch, MaxQueuedLogs);
            if (retryAfter is { } wait) ScheduleRateLimitRetry(wait);
        });
    }

    private static void Requeue<T>(List<T> queue, List<T> batch, int max)
    {
        lock (Gate)
        {
            queue.InsertRange(0, batch);
            if (queue.Count > max) queue.RemoveRange(0, queue.Count - max);
        }
    }

    /// <summary>
    /// These keys are the ones ReadSpan looks for, so spans survive a trip through the spool files.
    /// </summary>
    private static string SpansJson(IEnumerable<TraceSpanRecord> spans) => HttpEventsTransport.SerializeJson(new Dictionary<string, object?>
    {
        ["installId"] = AppErrorObservability.TelemetryInstallId,
        ["spans"] = spans.Select(s => new Dictionary<string, object?>
        {
            ["ts"] = s.StartedUtc.ToString("o"),
            ["trace_id"] = s.TraceId,
            ["span_id"] = s.SpanId,
            ["parent_span_id"] = s.ParentSpanId,
            ["local_root_span_id"] = s.LocalRootSpanId,
            ["name"] = s.Name,
            ["status"] = s.Status,
            ["ms"] = s.Ms,
            ["code"] = s.Code,
            ["local_root"] = s.IsLocalRoot,
            ["attrs"] = s.Attrs,
        }).ToList(),
    });

    /// <summary>
    /// LoadSpool reads back "ts", "level" and "message" from this shape.
    /// </summary>
    private static string LogsJson(IEnumerable<DeviceLogLine> logs) => HttpEventsTransport.SerializeJson(new Dictionary<string, object?>
    {
        ["installId"] = AppErrorObservability.TelemetryInstallId,
        ["logs"] = logs.Select(l => new Dictionary<string, object?>
        {
            ["ts"] = l.Ts.ToString("o"),
            ["level"] = l.Level,
            ["message"] = l.Message,
        }).ToList(),
    });

    private static void WriteSpool(string kind, string json)
    {
        try
        {
            Directory.CreateDirectory(SpoolDirectory);
            // A GUID makes each spool file unique. The kind_ prefix is what DeleteSpool and
            // LoadSpool match on.
            AtomicFile.WriteAllText(Path.Combine(SpoolDirectory, $"{kind}_{Guid.NewGuid():N}.json"), json);
        }
        catch { /* 끄는 길 — 남기지 못하면 버린다 */ }
    }

    private static void DeleteSpool(string kind)
    {
        try
        {
            if (!Directory.Exists(SpoolDirectory)) return;
            // Deletes only files of this kind, for example spans_*.json, and leaves the other
            // kind.
            foreach (var f in Directory.GetFiles(SpoolDirectory, kind + "_*.json")) File.Delete(f);
        }
        catch (Exception ex) { Log.Debug("[Telemetry] 남긴 {Kind} 파일 삭제 실패 code={Code}", kind, ex.GetType().Name); }
    }

    /// <summary>지난 실행이 종료 직전에 남긴 span·기기 로그 파일을 큐로 되읽고 지운다.</summary>
    private static void LoadSpool()
    {
        try
        {
            if (!Directory.Exists(SpoolDirectory)) return;
            // Every JSON file is read and then deleted, including files matching neither prefix.
            foreach (var f in Directory.GetFiles(SpoolDirectory, "*.json"))
            {
                try
                {
                    using var doc = JsonDocument.Parse(File.ReadAllText(f));
                    var name = Path.GetFileName(f);
                    if (name.StartsWith("spans_", StringComparison.Ordinal) && doc.RootElement.TryGetProperty("spans", out var spans))
                    {
                        var list = spans.EnumerateArray().Select(ReadSpan).ToList();
                        lock (Gate)
                        {
                            // Spool contents are older than anything queued in this run, so they
                            // go to the front. Over the cap, the front is trimmed.
                            Spans.InsertRange(0, list);
                            if (Spans.Count > MaxQueuedSpans) Spans.RemoveRange(0, Spans.Count - MaxQueuedSpans);
                        }
                    }
                    else if (name.StartsWith("logs_", StringComparison.Ordinal) && doc.RootElement.TryGetProperty("logs", out var logs))
                    {
                        var list = logs.EnumerateArray().Select(l => new DeviceLogLine(
                            DateTimeOffset.TryParse(l.GetProperty("ts").GetString(), out var ts) ? ts : DateTimeOffset.UtcNow,
                            l.GetProperty("level").GetString() ?? "INF",
                            l.GetProperty("message").GetString() ?? "")).ToList();
                        lock (Gate)
                        {
                            Logs.InsertRange(0, list);
                            if (Logs.Count > MaxQueuedLogs) Logs.RemoveRange(0, Logs.Count - MaxQueuedLogs);
                        }
                    }
                }
                catch (Exception ex) { Log.Debug("[Telemetry] 남긴 파일 읽기 실패 code={Code}", ex.GetType().Name); }
                // The file is deleted even after a read failure, so a bad file is not retried on
                // every start.
                try { File.Delete(f); } catch { }
            }
        }
        catch (Exception ex) { Log.Debug("[Telemetry] 남긴 파일 목록 실패 code={Code}", ex.GetType().Name); }
    }

    private static TraceSpanRecord ReadSpan(JsonElement s)
    {
        // Keys that are missing or not strings read as null, and required fields then fall back to
        // "".
        string? Str(string key) => s.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        var attrs = new Dictionary<string, object?>(StringComparer.Ordinal);
        if (s.TryGetProperty("attrs", out var a) && a.ValueKind == JsonValueKind.Object)
            foreach (var p in a.EnumerateObject())
                attrs[p.Name] = p.Value.ValueKind switch
                {
                    JsonValueKind.String => p.Value.GetString(),
                    JsonValueKind.Number => p.Value.TryGetInt64(out var n) ? n : p.Value.GetDouble(),
                    JsonValueKind.True => true,
                    JsonValueKind.False => false,
                    _ => p.Value.ToString(),
                };
        return new TraceSpanRecord(
            DateTime.TryParse(Str("ts"), null, System.Globalization.DateTimeStyles.RoundtripKind, out var t) ? t : DateTime.UtcNow,
            Str("trace_id") ?? "", Str("span_id") ?? "", Str("parent_span_id"), Str("name") ?? "", Str("status") ?? "",
            s.TryGetProperty("ms", out var ms) && ms.TryGetInt64(out var m) ? m : 0,
            Str("code"), attrs,
            s.TryGetProperty("local_root", out var lr) && lr.ValueKind == JsonValueKind.True,
            Str("local_root_span_id"));
    }
}
