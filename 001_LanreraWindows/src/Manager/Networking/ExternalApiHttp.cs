using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace Lanrera.Windows.Manager.Networking;

/// <summary>
/// 바깥 API(Gmail·Graph 등)를 부르는 HTTP 클라이언트 — 서버 API("lanrera-api")와 달리 세션 토큰을
/// 싣지 않는다. 정적 클라이언트(<see cref="Shared"/>)와 기본 이름 클라이언트가 같은 관찰 단계를 거친다.
/// </summary>
public static class ExternalApiHttp
{
    public static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(30);

    /// <summary>한 벌로 함께 쓰는 클라이언트 — 연결은 5분마다 새로 맺어 DNS 변화를 따른다.</summary>
    public static HttpClient Shared { get; } = new(new ExternalHttpObserver(new SocketsHttpHandler
    {
        PooledConnectionLifetime = TimeSpan.FromMinutes(5),
    }))
    {
        Timeout = RequestTimeout,
    };

    /// <summary>IHttpClientFactory 의 기본(이름 없는) 클라이언트를 바깥 API 용으로 등록한다.</summary>
    public static void RegisterDefaultClient(IServiceCollection services)
        => services.AddHttpClient(Options.DefaultName, c => c.Timeout = RequestTimeout)
            .AddHttpMessageHandler<ExternalHttpObserver>();
}
