using System.Net.Http;
using System.Net.Sockets;
using Serilog;

namespace Lanrera.Windows.WorkflowEngine.Mcp;

/// <summary>
/// 재시도·백오프 정책.
/// 일시 장애(타임아웃·연결 끊김)에만 지수 백오프 + 지터 재시도, 영구 오류는 즉시 실패시킨다.
///
/// (1) 재시도 판정(IsRetryableNetworkError) = 타임아웃 또는 네트워크 오류
///     - TimeoutException 명시 체크
///     - OperationCanceledException 은 안쪽 예외가 TimeoutException 일 때만
///     - HttpRequestException 은 이름 해석·연결 오류와 응답 중단
///     - SocketException 은 네트워크 다운/도달 불가·연결 끊김/거부·시간 초과·호스트 미발견 등
/// (2) 지수 백오프 : 2, 4, 8초 + 0~0.5초 지터, 상한 30초
/// (3) 재시도 소진·재시도 대상 아님은 로그를 남기고 원래 예외를 그대로 다시 던진다.
/// </summary>
public static class RetryPolicyTool
{
    /// <summary>작업을 지수 백오프 + 지터로 재시도한다.</summary>
    /// <param name="operation">시도 번호(1부터)를 받아 실행한다.</param>
    /// <param name="retryOn">null 이면 모든 예외를 재시도한다.</param>
    public static async Task<T> ExecuteAsync<T>(
        Func<int, Task<T>> operation,
        int maxAttempts = 3,
        double baseDelaySeconds = 2.0,
        double maxDelaySeconds = 30.0,
        Func<Exception, bool>? retryOn = null,
        double jitterSeconds = 0.5,
        CancellationToken ct = default)
    {
        if (maxAttempts < 1)
        {
            // A non-positive value still runs the operation once.
            maxAttempts = 1;
        }

        Exception? last = null;
        for (var attempt = 1; attempt <= maxAttempts; attempt++)
        {
            try
            {
                return await operation(attempt);
            }
            catch (Exception ex)
            {
                last = ex;
                // 31-11: 소진 실패도 관측되도록 최종 시도 판정과 분리
                var exhausted = attempt >= maxAttempts;
                // A delay cancelled by ct throws out of the loop without reaching this
                // final-failure log.
                if (exhausted || (retryOn is not null && !retryOn(ex)))
                {
                    // Warning(관례 — UI 상단에 보이는 오류): 사용자가 다시 시도할 수 있는 앱 동작 실패다.
                    Log.Warning("[Retry] 최종 실패 ({Reason}) — 시도 {Attempt}/{MaxAttempts}: {ErrType}: {Error}",
                        exhausted ? "재시도 소진" : "재시도 대상 아님", attempt, maxAttempts, ex.GetType().Name, ex.Message);
                    throw;
                }

                var jitter = jitterSeconds > 0 ? Random.Shared.NextDouble() * jitterSeconds : 0d;
                // With base 2 and jitter 0.5, attempt 1 waits 2 to 2.5 s and attempt 2 waits 4 to
                // 4.5 s; the cap is applied after jitter is added.
                var delay = Math.Min(baseDelaySeconds * Math.Pow(2, attempt - 1) + jitter, maxDelaySeconds);
                Log.Warning("[Retry] 시도 {Attempt}/{MaxAttempts} 실패, {Delay:F1}초 후 재시도: {Error}",
                    attempt, maxAttempts, delay, ex.Message);
                // There is no delay after the last attempt, because the exhausted check above
                // throws first.
                await Task.Delay(TimeSpan.FromSeconds(delay), ct);
            }
        }

        // Reached only if the loop ends without returning or throwing, which the clamp above makes
        // unlikely.
        throw last ?? new InvalidOperationException("RetryPolicyTool: 시도가 한 번도 실행되지 않았다.");
    }

    /// <summary>
    /// 타임아웃 또는 네트워크 오류인가 (재시도 대상). 그 외(4xx·파싱 오류 등)는 영구 오류로 보고 재시도하지 않는다.
    /// </summary>
    public static bool IsRetryableNetworkError(Exception ex)
    {
        switch (ex)
        {
            case TimeoutException:
                return true;
            case OperationCanceledException:
                // HttpClient 타임아웃은 안쪽에 TimeoutException 을 품은 OperationCanceledException 으로 들어온다.
                return ex.InnerException is TimeoutException;
            case HttpRequestException http when http.HttpRequestError is
                    HttpRequestError.NameResolutionError
                    or HttpRequestError.ConnectionError
                    or HttpRequestError.ResponseEnded:
                return true;
            case SocketException sock:
                return sock.SocketErrorCode is
                    SocketError.NetworkDown
                    or SocketError.NetworkUnreachable
                    or SocketError.ConnectionAborted
                    or SocketError.ConnectionReset
                    or SocketError.TimedOut
                    or SocketError.ConnectionRefused
                    or SocketError.HostUnreachable
                    or SocketError.HostNotFound
                    or SocketError.TryAgain;
        }

        // 18-04: HttpClient 가 SocketException 을 HttpRequestException 으로 감싸 던지고 (ConnectionError),
        // TimeoutException 이 SocketException 을 감싸는 경우도 있으므로 안쪽 예외까지 추적한다.
        var inner = ex.InnerException;
        // Walks the inner exceptions recursively; the self-reference check guards against an
        // exception that lists itself as its inner one.
        return inner != null && inner != ex && IsRetryableNetworkError(inner);
    }
}
