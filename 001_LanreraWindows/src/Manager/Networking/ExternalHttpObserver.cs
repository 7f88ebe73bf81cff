using Lanrera.Windows.AppStatus.Sensors;
using Lanrera.Windows.AppStatus.Trace;
using Microsoft.Extensions.DependencyInjection;

namespace Lanrera.Windows.Manager.Networking;

/// <summary>
/// 바깥 API(Gmail·Graph 등) 호출 한 번 = <c>ext.http</c> span 하나 — 호스트·상태만 남긴다(경로·본문 없음).
/// 응답 없이 실패하면 연결 상태 센서에 알린다.
/// </summary>
public sealed class ExternalHttpObserver : DelegatingHandler
{
    public ExternalHttpObserver() { }

    internal ExternalHttpObserver(HttpMessageHandler inner) : base(inner) { }

    /// <summary>바깥 API 클라이언트가 쓰는 관찰 단계를 등록한다.</summary>
    public static void Register(IServiceCollection services) => services.AddTransient<ExternalHttpObserver>();

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        using var span = LanreraTrace.Begin("ext.http");
        span.Set("host", request.RequestUri?.IsAbsoluteUri == true ? request.RequestUri.Host : "-");
        span.Set("method", request.Method.Method);
        return await ApiTraceHandler.SendTracedAsync(span, () => base.SendAsync(request, cancellationToken), cancellationToken,
            ex =>
            {
                if (ApiClient.IsNoResponseNetworkFailure(ex))
                    NetworkStatusSensor.Shared.NoteRequestFailure("external_api");
            }).ConfigureAwait(false);
    }
}
