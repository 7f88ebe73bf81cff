using System.Security.Authentication;

namespace Lanrera.Windows.Manager.Auth
{
    /// <summary>
    /// 메일 연결(IMAP·SMTP)의 TLS 정책 — 한 자리에서 정한다.
    /// TLS 1.2 이상만 쓰고, 인증서는 시스템 검증을 그대로 따른다(검증을 건너뛰는 콜백은 두지 않는다).
    /// </summary>
    public static class MailTlsPolicy
    {
        public static void Apply(MailKit.MailService client)
        {
            client.SslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13;
            client.ServerCertificateValidationCallback = null;
        }
    }
}
