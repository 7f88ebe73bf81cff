using System.Net;
using System.Net.Http;
using Serilog;

namespace Lanrera.Avalonia.Samples;

/// <summary>
/// <see cref="IHttpClientFactory"/>의 대역이다. 만들어지는 <see cref="HttpClient"/>는 어떤 요청도 내보내지 않고 503으로 답한다 —
/// 갤러리에서 인물 사진을 내려받거나 서버에 닿지 않게 한다. 호출부는 응답을 코드로 읽으므로, 그대로 "닿지 않음"으로 실패해 준다.
/// </summary>
/// <remarks>
/// 기본 <c>http://gallery.invalid/</c>는 실제 인터넷 주소가 아니다(<c>.invalid</c>는 예약된 TLD) — 새어 나가 닿을 곳이 없다.
/// </remarks>
public sealed class SampleHttpClientFactory : IHttpClientFactory
{
    /// <summary>
    /// Each call builds a fresh client and handler, and the name is ignored.
    /// </summary>
    public HttpClient CreateClient(string name) => new(new BlockedHandler())
    {
        BaseAddress = new Uri("http://gallery.invalid/"),
    };

    private sealed class BlockedHandler : HttpMessageHandler
    {
        /// <summary>
        /// The request is answered locally and never reaches the network. Cancellation is not
        /// observed.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Log.Debug("[Gallery] 대역 HTTP — {Method} {Uri} 차단", request.Method, request.RequestUri);
            // RequestMessage is set so callers that read response.RequestMessage still see the
            // original request.
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.ServiceUnavailable)
            {
                ReasonPhrase = "갤러리 대역 — 요청을 내보내지 않는다",
                RequestMessage = request,
            });
        }
    }
}
