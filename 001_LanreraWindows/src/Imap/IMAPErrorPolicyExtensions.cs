/*
 * Sorts exceptions from IMAP work into IMAPErrorPolicy categories that tell callers whether to
 * re-authenticate, back off, give up or retry. It also builds a short tag naming the exception's
 * type. Classification is a first-match switch, so the order of the arms decides the result. Some
 * network-unreachable socket errors are also reported to the shared network status sensor before
 * being treated as transient.
 */
using MailKit;
using MailKit.Net.Imap;
using MailKit.Security;
using System.Net.Sockets;
using Lanrera.Windows.AppStatus.Sensors;

namespace Lanrera.Windows.Imap;

public static class IMAPErrorPolicyExtensions
{
    /// <summary>
    /// Order matters here. MailKit's AuthenticationException means Reauth, while the TLS-level
    /// System.Security one is Permanent. A protocol message containing both "token" and
    /// "certificate" gives Reauth. Rate limiting is detected only from the server's response text.
    /// </summary>
    public static IMAPErrorPolicy GetImapPolicy(this Exception ex) => ex switch
    {
        // 계정/인증 오류류
        AuthenticationException => IMAPErrorPolicy.Reauth,

        ImapProtocolException ip when ip.Message.Contains("AUTH", StringComparison.OrdinalIgnoreCase)
                                    || ip.Message.Contains("token", StringComparison.OrdinalIgnoreCase)
                                    => IMAPErrorPolicy.Reauth,

        ImapCommandException ipc when ipc.ResponseText != null &&
            (ipc.ResponseText.Contains("429") ||
             ipc.ResponseText.Contains("Too many", StringComparison.OrdinalIgnoreCase) ||
             ipc.ResponseText.Contains("Bandwidth", StringComparison.OrdinalIgnoreCase))
        => IMAPErrorPolicy.RateLimited,

        System.Security.Authentication.AuthenticationException => IMAPErrorPolicy.Permanent,

        ImapProtocolException ip when ip.Message.Contains("certificate", StringComparison.OrdinalIgnoreCase)
                                    => IMAPErrorPolicy.Permanent,

        // 폴더가 더 이상 존재하지 않는다 — 재시도해도 회복되지 않으니 영구 실패로 분류한다.
        FolderNotFoundException => IMAPErrorPolicy.Permanent,

        // 네트워크/일시 오류. 로컬 네트워크 미준비 신호는 네트워크 상태 센서에 실패로 피드한다.
        System.Net.Sockets.SocketException se when IsTransientSocket(se.SocketErrorCode) =>
            TransientWithNetFeedback(se),

        TimeoutException => IMAPErrorPolicy.Transient,
        IOException => IMAPErrorPolicy.Transient,
        OperationCanceledException => IMAPErrorPolicy.Transient,

        // 앱이 의도적으로 던지는 설정 부재 오류 — 자동 재시도해도 풀리지 않는다.
        MissingAppPasswordException => IMAPErrorPolicy.Permanent,

        _ => IMAPErrorPolicy.Unknown
    };

    /// <summary>
    /// Only these four codes feed the sensor. Reset, refused, timed-out and not-connected still
    /// return Transient but report nothing. Any exception from the sensor is swallowed, so
    /// classification itself never throws here.
    /// </summary>
    private static IMAPErrorPolicy TransientWithNetFeedback(System.Net.Sockets.SocketException se)
    {
        // 네트워크 다운/도달 불가/호스트 미발견은 로컬 라우팅이 안 잡힌 상태의 신호로 본다.
        var code = se.SocketErrorCode;
        if (code == System.Net.Sockets.SocketError.HostUnreachable
            || code == System.Net.Sockets.SocketError.HostNotFound
            || code == System.Net.Sockets.SocketError.NetworkDown
            || code == System.Net.Sockets.SocketError.NetworkUnreachable)
        {
            try { NetworkStatusSensor.Shared.NoteRequestFailure("imap_socket"); } catch { }
        }
        return IMAPErrorPolicy.Transient;
    }

    

    /// <summary>
    /// Codes outside this set, such as AccessDenied, fail the socket arm. Because SocketException
    /// is not an IOException, those exceptions then fall through to Unknown.
    /// </summary>
    private static bool IsTransientSocket(System.Net.Sockets.SocketError e) => e switch
    {
        System.Net.Sockets.SocketError.NetworkUnreachable or
        System.Net.Sockets.SocketError.HostUnreachable or
        System.Net.Sockets.SocketError.ConnectionReset or
        System.Net.Sockets.SocketError.ConnectionAborted or
        System.Net.Sockets.SocketError.ConnectionRefused or
        System.Net.Sockets.SocketError.NetworkDown or 
        System.Net.Sockets.SocketError.TimedOut or 
        System.Net.Sockets.SocketError.NotConnected or 
        System.Net.Sockets.SocketError.HostNotFound => true,
        _ => false
    };
    
    /// <summary>
    /// 한 줄 태그 — 예: "MK.Net.Imap.ImapCommandException", "System.Net.Sockets.SocketException".
    /// 네임스페이스가 없으면 "Sys"를 붙인다.
    /// </summary>
    public static string GetImapErrorTag(this Exception ex)
    {
        // The replacement works on substrings, so "MailKit" is shortened wherever it appears in a
        // namespace.
        var tag = ex.GetType().Namespace?.Replace("MailKit", "MK") ?? "Sys";
        return tag + "." + ex.GetType().Name;
    }
}
