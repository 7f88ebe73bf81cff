using System.Net.Http;

namespace Lanrera.Windows.AppStatus;

/// <summary>
/// HTTP 파이프라인에 끼울 디버그용 탭. 호스트가 `Factory` 를 심으면 그 핸들러로
/// 전송을 관찰한다.
/// </summary>
public static class DebugHttpTap
{
    /// <summary>캡처 핸들러 팩토리 — null이면 그대로 통과시키는 핸들러를 쓴다.</summary>
    public static Func<DelegatingHandler>? Factory { get; set; }

    /// <summary>팩토리가 만든 핸들러, 없으면 통과 핸들러.</summary>
    public static DelegatingHandler Create()
        => Factory?.Invoke() ?? new PassThroughHandler();

    /// <summary>
    /// Adds no behaviour of its own and only passes each request to the next handler.
    /// </summary>
    private sealed class PassThroughHandler : DelegatingHandler;
}
