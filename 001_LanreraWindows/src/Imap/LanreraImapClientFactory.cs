/*
 * Opens and logs in an IMAP client for one account. It reads the account's user record, connects
 * with TLS chosen by port, then authenticates with the stored app password or with an OAuth2
 * access token, depending on the provider. On any failure it disposes the client and rethrows; on
 * success the caller owns the returned client.
 */
using MailKit.Net.Imap;
using MailKit.Security;
using Lanrera.Windows.Manager.Auth;

namespace Lanrera.Windows.Imap;

public sealed partial class LanreraImapClientFactory
{
    /// <summary>
    /// 연결 + 인증된 ImapClient. 앱 비밀번호 계정은 저장된 비밀번호로, 그 밖은 OAuth2 토큰으로 로그인한다.
    /// 실패하면 클라이언트를 정리하고 예외를 그대로 던진다.
    /// </summary>
    public async Task<ImapClient> ConnectAsync(string email, string host, int port, CancellationToken ct = default)
    {
        var user = await _users.GetAsync(email, ct);
        var provider = user?.Provider;
        var client = new ImapClient();
        try
        {
            MailTlsPolicy.Apply(client);
            // 143 is the plain IMAP port upgraded with STARTTLS; every other port is implicit TLS.
            var secure = port == 143 ? SecureSocketOptions.StartTls : SecureSocketOptions.SslOnConnect;
            await client.ConnectAsync(host, port, secure, ct);

            if (MailProviderPolicy.UsesPasswordAuth(provider))
            {
                string? secret = null;
                bool read;
                // The secret is looked up under the lower-cased address; a read that throws counts
                // as a failed read, not as a missing password.
                try { read = _credentials.TryGetSecret(email.ToLowerInvariant(), out secret); }
                catch (Exception ex)
                {
                    _log.Warn("App password read threw for {Email}: {Type}", email, ex.GetType().Name);
                    read = false;
                }
                // Any state other than the two handled here falls through to login with the secret
                // that was read.
                switch (ClassifyCustomCredential(read, secret))
                {
                    case CustomCredentialState.ReadFailed:
                        throw CredentialReadFailed(email);
                    case CustomCredentialState.ProvenAbsent:
                        throw new MissingAppPasswordException(email);
                }
                await client.AuthenticateAsync(MailProviderPolicy.ResolveLoginUsername(user?.LoginUsername, email), secret!, ct);
            }
            else
            {
                var token = await _accessTokens.GetAccessTokenAsync(email)
                    ?? throw new AuthenticationException("No access token for " + email);
                await client.AuthenticateAsync(new SaslMechanismOAuth2(email, token), ct);
            }

            // The key is lower-cased, so each address is logged only once, whatever its case.
            if (_connectedOnce.TryAdd(email.ToLowerInvariant(), 0))
                _log.Info("IMAP first connect in this process: {Email} {Host}:{Port}", email, host, port);
            return client;
        }
        catch
        {
            client.Dispose();
            throw;
        }
    }
}
