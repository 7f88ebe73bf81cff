namespace Lanrera.Windows.AppStatus;

/// <summary>ErrorKind의 전송 표현 확장</summary>
public static class ErrorKindExtensions
{
    /// <summary>전송 표현</summary>
    public static string Wire(this ErrorKind kind) => kind switch
    {
        ErrorKind.Network => "network",
        ErrorKind.Timeout => "timeout",
        ErrorKind.Auth => "auth",
        ErrorKind.Permission => "permission",
        ErrorKind.NotFound => "not_found",
        ErrorKind.RateLimit => "rate_limit",
        ErrorKind.BadResponse => "bad_response",
        ErrorKind.BadFormat => "bad_format",
        ErrorKind.Cancelled => "cancelled",
        _ => "unknown"   // "other" 금지 — unknown으로 매핑
    };
}
