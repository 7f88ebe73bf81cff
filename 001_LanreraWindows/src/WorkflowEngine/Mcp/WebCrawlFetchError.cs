/*
 * Turns a web fetch exception into one line of advice. It walks from the outer exception through
 * each InnerException and returns the text for the first kind it recognises. Unrecognised chains
 * fall back to the outer type name and a clipped message.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Authentication;

namespace Lanrera.Windows.WorkflowEngine.Mcp;

/// <summary>
/// 웹 가져오기 실패를 에이전트가 다음 행동을 고를 수 있는 한 줄로 옮긴다 — 원인 종류(HTTP 상태·시간 초과·
/// DNS·연결·인증서)와 다시 시도할 만한지를 함께 적는다.
/// </summary>
public static class WebCrawlFetchError
{
    public static string DescribeForLlm(Exception ex)
    {
        // The outer exception is checked first, then each inner one, so a wrapped SocketException
        // still gives the DNS or connection text.
        for (Exception? e = ex; e is not null; e = e.InnerException)
        {
            switch (e)
            {
                // Only an HttpRequestException that carries a status matches here; one without a
                // status falls through, and the loop moves on to its inner exception.
                case HttpRequestException { StatusCode: { } status }:
                    var code = (int)status;
                    return status switch
                    {
                        HttpStatusCode.NotFound or HttpStatusCode.Gone => $"HTTP {code}: the page does not exist. Check the URL; do not retry it as is.",
                        HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden => $"HTTP {code}: the site refused access (login or bot blocking). Try another source.",
                        HttpStatusCode.TooManyRequests => $"HTTP {code}: the site is rate limiting. Wait before retrying or use another source.",
                        _ when code >= 500 => $"HTTP {code}: the site had a server error. A later retry may work.",
                        _ => $"HTTP {code}: the site returned an error.",
                    };
                // HttpClient reports its own timeout as a TaskCanceledException, so a timed-out
                // request lands here too.
                case TaskCanceledException or TimeoutException:
                    return "The request timed out. The site may be slow; retry once or try another source.";
                // This DNS case must stay above the general SocketException case, or it would
                // never be reached.
                case SocketException { SocketErrorCode: SocketError.HostNotFound or SocketError.NoData }:
                    return "The host name could not be resolved (DNS). Check the domain spelling.";
                case SocketException:
                    return "The connection to the site failed. The site may be down or unreachable.";
                case AuthenticationException:
                    return "The site's TLS certificate could not be verified.";
                case UriFormatException or ArgumentException:
                    return "The URL is not valid. Provide a full http(s) address.";
            }
        }
        // With no recognised kind anywhere in the chain, the outer type name is shown with its
        // message cut to 200 characters.
        return $"{ex.GetType().Name}: {Utilities.TextClip.Prefix(ex.Message, 200)}";
    }
}
