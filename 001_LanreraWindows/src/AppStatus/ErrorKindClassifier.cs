using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;

namespace Lanrera.Windows.AppStatus;

/// <summary>
/// 예외/HTTP 상태 → 계열. `error_class`는 관제가 집계하는 단위라 경로별로
/// 제각각이면 같은 사고가 어긋나 묶인다.
/// </summary>
public static class ErrorKindClassifier
{
    /// <summary>예외 하나의 계열 — 판정이 안 되면 내부 예외까지 따라간다</summary>
    public static ErrorKind Classify(Exception error)
    {
        switch (error)
        {
            // This is checked first, so a TaskCanceledException from an HTTP timeout is counted as
            // Cancelled, not Timeout.
            case OperationCanceledException:
                return ErrorKind.Cancelled;
            case HttpRequestException hre:
                // 상태 코드가 없으면 응답 전 실패 — Network
                return hre.StatusCode is { } httpStatusCode ? ClassifyHttpStatus((int)httpStatusCode) : ErrorKind.Network;
            case TimeoutException:
                return ErrorKind.Timeout;
            case SocketException:
            case System.Net.WebException:
                return ErrorKind.Network;
            case IHttpStatusCarrying carrying when carrying.HttpStatusCode is { } code:
                // 예외가 실어 온 HTTP 상태로 판정한다
                return ClassifyHttpStatus(code);
            case JsonException:
                return ErrorKind.BadFormat;
            default:
                // The walk is recursive, so a chain of wrappers is followed until some inner
                // exception gives a known kind.
                if (error.InnerException is { } inner)
                {
                    // 내부로 들어가며 계열을 얻으면 답이다 — 못 얻으면 Unknown.
                    var innerKind = Classify(inner);
                    if (innerKind != ErrorKind.Unknown) return innerKind;
                }
                return ErrorKind.Unknown;
        }
    }

    /// <summary>HTTP 상태 코드 → 계열 — 5xx 는 BadResponse, 따로 정하지 않은 4xx 는 BadFormat</summary>
    public static ErrorKind ClassifyHttpStatus(int httpStatus)
    {
        // A successful status is not treated as a fault kind.
        if (httpStatus is >= 200 and <= 299) return ErrorKind.Unknown;
        if (httpStatus is >= 500 and <= 599) return ErrorKind.BadResponse;
        // Anything outside 400–599 reaches here, including 1xx, 3xx and out-of-range values, and
        // maps to Unknown.
        if (httpStatus is < 400 or > 499) return ErrorKind.Unknown;
        // Example: 400 and 409 have no entry of their own, so they become BadFormat.
        return httpStatus switch
        {
            401 => ErrorKind.Auth,
            403 => ErrorKind.Permission,
            404 => ErrorKind.NotFound,
            429 => ErrorKind.RateLimit,
            _ => ErrorKind.BadFormat
        };
    }
}
