using System.Net.Http;
using Lanrera.Windows.AppStatus.Trace;

namespace Lanrera.Windows.Manager.Networking;

/// <summary>
/// 서버 API 호출 한 번 = <c>http.{method}</c> span 하나. <c>traceparent</c> 를 싣고, 경로·상태·
/// 호출부가 정한 시간 상한(<see cref="NoteTimeLimit"/>)·재시도 횟수(<see cref="NoteRetry"/>)를 span 에 남긴다.
/// </summary>
public sealed class ApiTraceHandler : DelegatingHandler
{
    private static readonly HttpRequestOptionsKey<TimeSpan> TimeLimitKey = new("lanrera.time_limit");
    private static readonly HttpRequestOptionsKey<int> RetryKey = new("lanrera.retry");

    /// <summary>이 요청에 호출부가 둔 시간 상한을 적는다(기본 30초와 다를 때).</summary>
    public static void NoteTimeLimit(HttpRequestMessage request, TimeSpan limit) => request.Options.Set(TimeLimitKey, limit);

    /// <summary>재시도 정책이 이 요청을 몇 번째 다시 보내는지 적는다.</summary>
    public static void NoteRetry(HttpRequestMessage request, int attempt) => request.Options.Set(RetryKey, attempt);

    /// <summary>Sends through <paramref name="send"/> and records the outcome on <paramref name="span"/>:
    /// the status, a failure for a non-success status or an exception, cancelled when the caller cancelled.</summary>
    internal static async Task<HttpResponseMessage> SendTracedAsync(TraceScope span, Func<Task<HttpResponseMessage>> send,
        CancellationToken cancellationToken, Action<Exception>? onFailure = null)
    {
        try
        {
            var response = await send().ConfigureAwait(false);
            span.Set("status", (int)response.StatusCode);
            if (!response.IsSuccessStatusCode) span.Fail("http_" + (int)response.StatusCode);
            return response;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            span.SetStatus(TraceStatus.Cancelled);
            throw;
        }
        catch (Exception ex)
        {
            span.Fail(ex.GetType().Name);
            onFailure?.Invoke(ex);
            throw;
        }
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        using var span = LanreraTrace.Begin("http." + request.Method.Method.ToLowerInvariant());
        span.Set("path", request.RequestUri?.IsAbsoluteUri == true ? request.RequestUri.AbsolutePath : request.RequestUri?.OriginalString);
        if (request.Options.TryGetValue(TimeLimitKey, out var limit))
            span.Set("time_limit_ms", (long)limit.TotalMilliseconds);
        request.Headers.Remove("traceparent");
        request.Headers.TryAddWithoutValidation("traceparent", LanreraTrace.HeaderValue(span));
        try
        {
            return await SendTracedAsync(span, () => base.SendAsync(request, cancellationToken), cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            if (request.Options.TryGetValue(RetryKey, out var attempt)) span.Set("retries", attempt);
        }
    }
}
