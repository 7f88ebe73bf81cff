using System.Collections.Concurrent;
using System.IO.Pipes;
using Microsoft.Extensions.DependencyInjection;
using Lanrera.Windows.AppStatus.Sensors;
using Lanrera.Windows.Manager.Auth;
using Lanrera.Windows.Utilities;
using Lanrera.Windows.ViewModels;

namespace Lanrera.Windows.Bootstrap;

internal static class DeepLinkListener
{
    // 딥링크 스킴 — 호출부와 OS 등록 키가 같은 값을 쓴다.
    private const string SchemeName = "owluapp";

    private static CancellationTokenSource? _cts;
    private static IServiceProvider? _services;

    // 스킴 등록·소유를 맡는 OS 별 어댑터. 없으면 등록·소유 호출은 건너뛴다.
    public static IUrlSchemeRegistrar? SchemeRegistrar { get; set; }

    public static void StartListening(IServiceProvider services)
    {
        // _services must be set before DrainEarly runs, or every drained link would hit the no-DI
        // branch and be discarded.
        _services = services;
        _cts = new CancellationTokenSource();
        _ = Task.Run(() => PipeServerLoopAsync(_cts.Token));

        // 리스너가 준비되기 전에 받아 둔 링크를 지금 처리한다.
        DrainEarly();
    }

    // 리스너 시작 전에 줄에 둔 링크를 한 번씩 처리한다.
    internal static int DrainEarly()
    {
        var n = 0;
        while (_early.TryDequeue(out var early))
        {
            TryHandleUri(early);
            n++;
        }
        if (n > 0) Serilog.Log.Information("Deep-link — 시작 전에 받은 {Count}건 처리", n);
        return n;
    }

    /// <summary>
    /// 링크를 배달한다. 리스너가 아직 시작되지 않았으면 줄에 두었다가 시작할 때 처리한다.
    /// </summary>
    public static void Deliver(string raw)
    {
        if (string.IsNullOrEmpty(raw)) return;
        // With no service provider yet, the link is queued instead of handled, because
        // TryHandleUri would drop it for lack of DI.
        if (_services is null) { _early.Enqueue(raw); Serilog.Log.Information("Deep-link 수신 — 리스너 시작 전이라 줄에 둔다(시작하면 처리) · 대기 {Count}건", _early.Count); return; }
        TryHandleUri(raw);
    }

    public static void StopListening()
    {
        // Cancellation only stops the loop; links still arriving through Deliver are handled
        // directly, because _services stays set.
        _cts?.Cancel();
        _cts = null;
    }

    /// <summary>
    /// 파이프를 열 권한이 없을 때 남은 찌꺼기를 치울 수 있는지 판정하는 훅. null이면 복구를 시도하지 않는다.
    /// </summary>
    public static IStalePipeCleaner? StalePipeCleaner { get; set; }

    /// <summary>
    /// URL 스킴(owluapp) 등록 — OS 별 어댑터에 맡긴다. 어댑터가 없으면 조용히 건너뛰지 않고
    /// 경고 로그로 남긴다.
    /// </summary>
    public static void RegisterUrlScheme()
    {
        var registrar = SchemeRegistrar;
        if (registrar is null)
        {
            Serilog.Log.Warning("[deeplink] URL 스킴 등록 어댑터가 없다 — 이 OS 에서는 딥링크가 동작하지 않는다 (scheme={Scheme})", SchemeName);
            return;
        }
        // ProcessPath 는 `dotnet <dll>` 로 실행하면 null 이다 → Assembly.Location 폴백.
        var exe = Environment.ProcessPath
                  ?? System.Reflection.Assembly.GetExecutingAssembly().Location;
        registrar.Register(SchemeName, exe);
    }

    /// <summary>
    /// 로그인 흐름 동안 이 프로세스가 스킴 소유를 가져온다.
    /// </summary>
    public static void ClaimSchemeForFlow()
    {
        // Failures in claim, release and hand-off are logged by exception type only, so the link
        // or its message never reaches the log.
        try { SchemeRegistrar?.ClaimForFlow(SchemeName); }
        catch (Exception ex)
        { Serilog.Log.Warning("[deeplink] 스킴 가져오기 실패 ({Kind})", ex.GetType().Name); }
    }

    /// <summary>
    /// 로그인 흐름이 끝났다 — 스킴을 돌려준다.
    /// </summary>
    public static void ReleaseSchemeAfterFlow()
    {
        try { SchemeRegistrar?.ReleaseAfterFlow(SchemeName); }
        catch (Exception ex)
        { Serilog.Log.Warning("[deeplink] 스킴 돌려주기 실패 ({Kind})", ex.GetType().Name); }
    }

    /// <summary>
    /// 처리되지 않은 딥링크를 넘긴다. 어댑터가 없거나 실패하면 false.
    /// </summary>
    public static bool HandOffUnclaimedLink(string rawUrl)
    {
        // A missing adapter and a thrown exception both come back as false, so the caller cannot
        // tell them apart.
        try { return SchemeRegistrar?.HandOffUnclaimed(rawUrl) ?? false; }
        catch (Exception ex)
        { Serilog.Log.Warning("[deeplink] 링크 넘기기 실패 ({Kind})", ex.GetType().Name); return false; }
    }

    // 현재 사용자 전용 · 첫 인스턴스 전용 서버 파이프. UnauthorizedAccessException 일 때만,
    // 찌꺼기 정리 훅이 객체를 치웠다고 답하면 한 번 다시 연다. 그 외에는 예외를 그대로 올린다.
    private static NamedPipeServerStream CreateServer()
    {
        NamedPipeServerStream NewServer() =>
            new(AppInstanceGuard.PipeName,
                PipeDirection.In,
                maxNumberOfServerInstances: -1,
                transmissionMode: PipeTransmissionMode.Byte,
                options: PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous | PipeOptions.FirstPipeInstance);
        try { return NewServer(); }
        catch (UnauthorizedAccessException) when (StalePipeCleaner?.TryRemoveStale(AppInstanceGuard.PipeName) == true)
        { Serilog.Log.Information("[deeplink] 통로를 못 열었다 — 강제 종료 · 크래시가 남긴 찌꺼기를 치우고 다시 연다(응답하는 주인 없음)"); return NewServer(); }
    }

    private static async Task PipeServerLoopAsync(CancellationToken ct)
    {
        var failDelayMs = 500;
        while (!ct.IsCancellationRequested)
        {
            NamedPipeServerStream? server = null;
            try
            {
                server = CreateServer();
                await server.WaitForConnectionAsync(ct);
                // A successful connection resets the backoff, so a single failure after a long
                // healthy run waits 500 ms, not the last delay reached.
                failDelayMs = 500; // connection succeeded → reset backoff
                Serilog.Log.Information("[instance] 2차 인스턴스 연결 수락 → 창 전면화 시도 [#2207]");
                AppWindow.BringToFront();
                using var reader = new StreamReader(server, System.Text.Encoding.UTF8);
                var payload = await reader.ReadToEndAsync(ct);
                // A connection that sends nothing yields zero lines, so only BringToFront runs, as
                // on an icon re-click.
                var lines = payload.Split('\n', StringSplitOptions.RemoveEmptyEntries);
                Serilog.Log.Information("[instance] 수신 페이로드 {Count}줄 ({Kind}) [#2207]", lines.Length, lines.Length == 0 ? "아이콘 재클릭 — 전면화만" : "딥링크");
                foreach (var line in lines)
                    TryHandleUri(line.Trim());
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                Serilog.Log.Warning("Deep-link pipe loop iteration failed kind={Kind} nextMs={Next}", ex.GetType().Name, failDelayMs);
                // Cancellation during the delay throws out of the catch block, which ends the
                // loop; the finally still disposes the server.
                await Task.Delay(failDelayMs, ct);
                // The delay doubles after each failure, capped at 30 seconds: 500, 1000, 2000, ...
                // 16000, then 30000.
                failDelayMs = Math.Min(failDelayMs * 2, 30_000);
            }
            finally
            {
                // Each loop pass creates and disposes its own server instance, so only one is ever
                // listening at a time.
                server?.Dispose();
            }
        }
    }

    private static void TryHandleUri(string raw)
    {
        if (!Uri.TryCreate(raw, UriKind.Absolute, out var uri))
            return;

        // 허용된 스킴만 처리한다 — 그 외 스킴은 출처 불명이라 버린다.
        if (Array.FindIndex(AllowedSchemes, s =>
                string.Equals(s, uri.Scheme, StringComparison.OrdinalIgnoreCase)) < 0)
        {
            // 거부를 눈에 보이게 남긴다.
            Serilog.Log.Warning("Deep-link scheme 거부(허용 외): {Scheme}", uri.Scheme);
            return;
        }

        if (_services is null)
            { Serilog.Log.Warning("Deep-link 버림 — 리스너 시작 전(DI 없음) · scheme={Scheme}", uri.Scheme); return; }

        try
        {
            // The original uri, query included, is passed to the handler; redaction applies only
            // to what is logged.
            _services.GetRequiredService<DeepLinkManager>().Handle(uri);
        }
        catch (Exception ex)
        {
            // 로그 전용 redaction — raw deeplink 는 query 에 인증 코드·state 를 싣는다.
            // 로그에는 scheme://host 만 남기고, 처리에는 원본 uri 를 그대로 넘긴다.
            Serilog.Log.Error(ex, "DeepLinkManager handling failed for {Link} (query/fragment redacted)", RedactForLog(uri));
            // 처리 단계에서 예외가 난 경우만 센서에 남긴다 — query 는 싣지 않는다.
            try { DeepLinkSensor.Failed("handle_failed", new Dictionary<string, string> { ["scheme"] = uri.Scheme, ["host"] = uri.Host }); }
            catch { /* 진단은 본 처리를 방해하지 않는다 */ }
        }
    }

    /// <summary>
    /// Deep-link 로그에 남기는 유일한 모양 — scheme://host 뿐. query/fragment 는 남기지 않는다.
    /// </summary>
    internal static string RedactForLog(Uri uri)
        => uri.IsAbsoluteUri ? $"{uri.Scheme}://{uri.Host}" : "(relative-uri)";

    /// <summary>
    /// <see cref="Uri.TryCreate"/> 가 거부해도 모양(스킴)은 진단에 필요하다 — 절대 URI 가 아니면 raw 전체가
    /// 아니라 스킴까지만 남기고 나머지는 통째로 가린다.
    /// </summary>
    internal static string RedactForLog(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return "(empty)";
        var trimmed = raw.Trim();
        if (Uri.TryCreate(trimmed, UriKind.Absolute, out var uri)) return RedactForLog(uri);
        // 스킴 규약(RFC 3986 §3.1)에 맞을 때만 스킴을 남긴다.
        var sep = trimmed.IndexOf("://", StringComparison.Ordinal);
        // Only a prefix of 1 to 32 characters, made of ASCII letters, digits, '+', '.' or '-' and
        // starting with a letter, is logged as a scheme, so text before "://" that is not
        // scheme-shaped never reaches the log.
        if (sep > 0 && sep <= 32 && char.IsAsciiLetter(trimmed[0]) &&
            trimmed.AsSpan(0, sep).IndexOfAnyExcept("abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789+.-") < 0)
            return $"{trimmed[..sep]}://(unparsed)";
        return "(unparsed)";
    }

    /// <summary>
    /// 명령줄 인자를 URL 전체가 아니라 redacted 요약(개수 + 딥링크 스킴·호스트)으로만 내보낸다.
    /// </summary>
    internal static string DescribeArgsForLog(IReadOnlyList<string>? args)
    {
        if (args is null || args.Count == 0) return "0개";
        var schemeCounts = new List<string>();
        foreach (var a in args)
        {
            // Only arguments beginning with the deep-link scheme are summarised; other arguments
            // are counted but never logged.
            if (a is null || !a.TrimStart().StartsWith("owluapp://", StringComparison.OrdinalIgnoreCase))
                continue;
            schemeCounts.Add(RedactForLog(a));
        }
        return schemeCounts.Count == 0
            ? $"{args.Count}개"
            : $"{args.Count}개 · 딥링크 {string.Join(", ", schemeCounts)}";
    }

    // 받아들이는 스킴의 단일 출처.
    private static readonly string[] AllowedSchemes = [SchemeName];

    // 리스너 시작 전에 들어온 링크 — Deliver 가 채우고 StartListening 이 비운다.
    private static readonly ConcurrentQueue<string> _early = new();
}

/// <summary>
/// 포그라운드 복구의 단계 묶음. 각 단계는 호출자가 실제 서비스 호출로 채워 넘긴다.
/// </summary>
internal sealed record RecoverySteps(
    Func<bool> IsRestored,
    Action RefreshAccessTokens,
    Func<Task> RefreshSessionIfNeeded,
    Func<bool> IsSocketConnected,
    Func<Task> ReconnectSocket,
    Func<Task> ReconcileReauth,
    Func<Task> RetryPendingWorkflows,
    Func<Task> RetryPendingAlarms,
    Func<Task> MigrateWorkflows,
    Func<Task> MigrateAlarms,
    Func<Task<(int Workflows, int Alarms)>> ReadyAccounts,
    Func<Task> RestartIdle);

/// <summary>
/// 활성화 이벤트를 트리거별로 <see cref="ForegroundRecovery.Debounce"/> 간격 안에서 한 번만 통과시키는 모니터.
/// </summary>
internal sealed class RecoveryGate
{
    private readonly object _lock = new();
    private readonly Dictionary<BecameActiveTrigger, DateTimeOffset> _last = new();

    /// <summary>
    /// 해당 트리거의 첫 진입은 항상 통과. 이전 진입이 있으면 간격으로 가른다.
    ///   - 간격 이내: 진입 안 함(false).
    ///   - 간격 이후: 통과 + 진입 시각을 갈아치운다.
    /// </summary>
    public bool TryEnter(BecameActiveTrigger trigger, DateTimeOffset now)
    {
        lock (_lock)
        {
            // A repeat within Debounce of the previous entry is refused and does not move the
            // stored time, so a steady stream of events still gets through once per Debounce
            // interval rather than being held off indefinitely.
            if (_last.TryGetValue(trigger, out var lastEntry) && now - lastEntry < ForegroundRecovery.Debounce)
                return false;
            // Each trigger keeps its own timestamp, so entering with one trigger never blocks a
            // different trigger.
            _last[trigger] = now;
            return true;
        }
    }
}
