/*
 * Turns mail sign-in failures into re-authentication marks on an account, and checks mail
 * credentials before an account is linked. Each reporter method first checks the email and the
 * provider kind. It then writes a reason string to AccountReauthRegistry.Shared, and only when
 * Mark returns true does it emit reauth telemetry through AuthTokenSensor; ClearOnAuthSuccess
 * removes the mark. For token accounts, ProbeAsync force-refreshes the token first: a Recoverable
 * verdict hands back a new token for the caller to retry with, and MarkAfterRefreshedRetry marks
 * the account if that retry also fails. MailCredentialVerifier performs real IMAP and then SMTP
 * logins with a time budget per leg, and MailProviderPolicy holds the provider normalisation,
 * default hosts and login-name presets the other types consult, while OAuthFlight keeps one PKCE
 * verifier and its challenge.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Lanrera.Windows.AppStatus.Sensors;
using Lanrera.Windows.Logger;
using Lanrera.Windows.Utilities;

namespace Lanrera.Windows.Manager.Auth
{
    /// <summary>
    /// Holds no state of its own; every mark and clear goes through the process-wide
    /// AccountReauthRegistry.Shared.
    /// </summary>
    public static class MailAuthFailureReporter
    {
        /// <summary>custom 계정에 앱 비밀번호가 없을 때 재인증 마킹. 만료 마킹과 같은 사용자 절차.</summary>
        public static void ReportMissingAppPassword(string email, string provider, string transport, CategoryLogger log)
        {
            // The core returns false on a blank email, a non-custom provider, a registry
            // exception, or a false from Mark, so telemetry is sent only after a mark actually
            // succeeds.
            if (!ReportMissingAppPasswordCore(email, provider, transport, log, AccountReauthRegistry.Shared)) return;
            try
            {
                AuthTokenSensor.ReauthRequired(nameof(MailAuthFailureReporter),
                    provider ?? "custom", email, transport);
            }
            catch { /* 텔레메트리는 절대 예외 전파 금지 */ }
        }

        /// <summary>
        /// Takes the registry as a parameter so the marking rules can run against an instance other
        /// than Shared; returns true only when Mark returned true.
        /// </summary>
        internal static bool ReportMissingAppPasswordCore(string email, string? provider, string transport,
            CategoryLogger? log, AccountReauthRegistry registry)
        {
            if (string.IsNullOrWhiteSpace(email)) return false;
            // Provider " CUSTOM " passes because the check trims and ignores case; "google" or
            // null stops here without touching the registry.
            if (!MailProviderPolicy.UsesPasswordAuth(provider)) return false; // 앱 비밀번호 부재는 custom 전용 신호

            // For transport "imap" the stored reason is "custom_app_password_missing:imap".
            var reason = "custom_app_password_missing:" + transport;
            bool marked;
            try { marked = registry.Mark(email, reason); }
            catch (Exception ex)
            {
                // A throwing registry is logged with its message and treated as unmarked, so the
                // public wrapper sends no telemetry.
                log?.Warn("[Reauth] 마킹 실패 {Email}: {Err}", email, ex.Message);
                return false;
            }
            if (!marked) return false;
            log?.Warn("[Reauth] custom 앱 비밀번호 부재 → 재인증 필요로 마킹 {Email} (reason={Reason})", email, reason);
            return true;
        }

        /// <summary>custom 앱 비밀번호 거부 신호를 계정 재인증 필요로 마킹한다. 마킹될 때만 재인증 텔레메트리 발행.</summary>
        public static void ReportAppPasswordRejected(string email, string provider, string transport, string tag, CategoryLogger? log)
        {
            // Same flow as the missing-password report, but a telemetry failure here is logged by
            // exception type name instead of being discarded silently.
            if (!ReportAppPasswordRejectedCore(email, provider, transport, tag, log, AccountReauthRegistry.Shared)) return;
            try
            {
                AuthTokenSensor.ReauthRequired(nameof(MailAuthFailureReporter),
                    provider ?? "custom", email, transport);
            }
            catch (Exception ex)
            {
                log?.Warn("[Reauth] 재인증 텔레메트리 실패(무시) kind={Kind}", ex.GetType().Name);
            }
        }

        internal static bool ReportAppPasswordRejectedCore(string email, string? provider, string transport, string tag,
            CategoryLogger? log, AccountReauthRegistry registry)
        {
            if (string.IsNullOrWhiteSpace(email)) return false;
            if (!MailProviderPolicy.UsesPasswordAuth(provider)) return false;
            // For transport "smtp" and tag "auth" the reason becomes
            // "custom_app_password_rejected:smtp:auth", so the registry can tell rejection from
            // absence.
            var reason = "custom_app_password_rejected:" + transport + ":" + tag;
            bool marked;
            try { marked = registry.Mark(email, reason); }
            catch (Exception ex) { log?.Warn("[Reauth] 마킹 실패 {Email}: {Err}", email, ex.GetType().Name); return false; }
            if (!marked) return false;
            log?.Warn("[Reauth] custom 앱 비밀번호 거부 → 재인증 필요로 마킹 {Email} (reason={Reason})", email, reason);
            return true;
        }

        /// <summary>거부된 인증 토큰을 강제 갱신해 stale 여부를 판별한다. 새 토큰을 얻으면 Recoverable(일시 stale → 호출자가 재시도), 같은 토큰/빈 값이면 Marked.</summary>
        public static async Task<(MailAuthVerdict Verdict, string? NewToken)> ProbeAsync(
            string email, string? provider, string? usedToken, string transport, string tag,
            AccessTokenManager tokens, CategoryLogger log)
        {
            // A blank email returns Skipped before any refresh is attempted, so no token call or
            // mark happens.
            if (string.IsNullOrWhiteSpace(email)) return (MailAuthVerdict.Skipped, null);
            // custom(앱 비밀번호) 계정은 토큰 갱신으로 복구할 수 없으므로 probe 판정 대상이 아니다.
            if (MailProviderPolicy.UsesPasswordAuth(provider))
            {
                log.Info("[Reauth] custom 계정 인증 실패는 probe 판정 대상 아님 — {Email} ({Transport}/{Tag})", email, transport, tag);
                return (MailAuthVerdict.Skipped, null);
            }
            // Graph 전용 계정의 IMAP/SMTP 인증 거부는 재인증 사유가 아니므로 마킹하지 않는다.
            if (IsGraphOnly(provider))
            {
                log.Warn("[Reauth] Graph 전용 계정의 {Transport} 인증 거부는 reauth 아님 — 마킹 스킵: {Email} ({Tag})", transport, email, tag);
                return (MailAuthVerdict.Skipped, null);
            }

            string? fresh;
            // A refresh that throws yields Skipped, not Marked, so a failed refresh never marks
            // the account by itself.
            try { fresh = await tokens.ForceRefreshAccessTokenAsync(email).ConfigureAwait(false); }
            catch (Exception ex) { log.Warn("[Reauth] 강제 갱신 실패 — 판정 보류(마킹 안 함) {Email}: {Err}", email, ex.Message); return (MailAuthVerdict.Skipped, null); }

            // A null or empty token after a forced refresh means there is nothing to retry with,
            // so the account is marked with cause no_token_after_refresh.
            if (string.IsNullOrEmpty(fresh))
            {
                MarkInternal(email, provider, transport, tag, "no_token_after_refresh", log);
                return (MailAuthVerdict.Marked, null);
            }
            // Ordinal comparison: if refreshing gave back the exact token that was just rejected,
            // retrying is pointless and the account is marked; a null usedToken never equals a
            // non-empty fresh token.
            if (string.Equals(fresh, usedToken, StringComparison.Ordinal))
            {
                MarkInternal(email, provider, transport, tag, "same_token_after_refresh", log);
                return (MailAuthVerdict.Marked, null);
            }
            log.Info("[Reauth] 새 토큰 수신 — 일시 stale 로 판정, 마킹 보류 후 재시도 {Email} ({Transport}/{Tag})", email, transport, tag);
            // No mark yet; the caller retries with this token and calls MarkAfterRefreshedRetry
            // only if the retry is rejected too.
            return (MailAuthVerdict.Recoverable, fresh);
        }

        /// <summary>강제 갱신 토큰으로 재시도까지 실패하면 마킹한다.</summary>
        public static void MarkAfterRefreshedRetry(string email, string? provider, string transport, string tag, CategoryLogger? log)
        {
            if (string.IsNullOrWhiteSpace(email)) return;
            // Calling this directly for a custom or Graph-only account does nothing, matching the
            // probe's guards.
            if (MailProviderPolicy.UsesPasswordAuth(provider) || IsGraphOnly(provider)) return; // ProbeAsync 가드 재적용(심층 방어)
            MarkInternal(email, provider, transport, tag, "rejected_after_refresh", log);
        }

        /// <summary>인증 성공 시 마킹 해제.</summary>
        public static void ClearOnAuthSuccess(string email, CategoryLogger log)
        {
            if (string.IsNullOrWhiteSpace(email)) return;
            // IsMarked is checked before Clear so the info line is logged only when a mark
            // existed; registry exceptions are logged and swallowed.
            try { if (AccountReauthRegistry.Shared.IsMarked(email)) { AccountReauthRegistry.Shared.Clear(email); log.Info("[Reauth] 인증 성공 — 재인증 마킹 해제 {Email}", email); } }
            catch (Exception ex) { log.Warn("[Reauth] 마킹 해제 실패 {Email}: {Err}", email, ex.Message); }
        }

        /// <summary>provider 가 microsoft/outlook(대소문자 무시)이면 true.</summary>
        private static bool IsGraphOnly(string? provider)
        {
            // NormalizeToServer returns null only for blank input, so a null provider ends up as
            // "" and gives false, while "Outlook" normalises to "microsoft" and gives true.
            var normalized = MailProviderPolicy.NormalizeToServer(provider) ?? (provider ?? string.Empty).Trim();
            return string.Equals(normalized, "microsoft", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "outlook", StringComparison.OrdinalIgnoreCase);
        }

        private static void MarkInternal(string email, string? provider, string transport, string tag, string cause, CategoryLogger? log)
        {
            // Transport "imap", tag "login" and cause "same_token_after_refresh" give the reason
            // "imap_auth_rejected_login:same_token_after_refresh".
            var reason = $"{transport}_auth_rejected_{tag}:{cause}";
            // When Mark returns false the method returns without logging or telemetry, as it does
            // when Mark throws, after logging the error.
            try { if (!AccountReauthRegistry.Shared.Mark(email, reason)) return; }
            catch (Exception ex) { log?.Warn("[Reauth] 마킹 실패 {Email}: {Err}", email, ex.Message); return; }
            log?.Warn("[Reauth] {Transport} 인증 거부 → 재인증 필요로 마킹 {Email} (reason={Reason})", transport, email, reason);
            // A null provider is reported to telemetry as "google", and any telemetry exception is
            // discarded.
            try { AuthTokenSensor.ReauthRequired(nameof(MailAuthFailureReporter), provider ?? "google", email, transport); } catch { }
        }
    }

    /// <summary>메일 계정 연동 직전 인증 자격 검증.</summary>
    public sealed record MailCredentialCheck(
        bool Ok,
        MailCredentialFailure Failure,
        MailCredentialStage Stage,
        string? Diagnostic)
    {
        /// <summary>
        /// Success always carries Stage Imap, and VerifyAsync also returns it after SMTP passes, so
        /// Stage is meaningful only when Ok is false.
        /// </summary>
        public static readonly MailCredentialCheck Success = new(true, MailCredentialFailure.None, MailCredentialStage.Imap, null);
    }

    /// <summary>연동 직전 IMAP/SMTP 라운드트립 검증기.</summary>
    public sealed class MailCredentialVerifier
    {
        private readonly ImapLogger _log;

        /// <summary>
        /// 25 seconds, used both as the client's own Timeout and as the cancellation budget of each
        /// leg; IMAP and SMTP get separate budgets, so a full check can take about twice this.
        /// </summary>
        private const int PerLegTimeoutMs = 25000;

        public MailCredentialVerifier(ImapLogger log)
        {
            _log = log;
        }

        /// <summary>
        /// Returns the first failing leg's check, or the SMTP result when both legs pass.
        /// </summary>
        public async Task<MailCredentialCheck> VerifyAsync(
            string email,
            string loginUsername,
            string password,
            string imapHost,
            int imapPort,
            string smtpHost,
            int smtpPort,
            CancellationToken ct = default)
        {
            // A blank or whitespace stored username falls back to the email as given.
            var username = MailProviderPolicy.ResolveLoginUsername(loginUsername, email);

            var imap = await VerifyImapAsync(username, password, imapHost, imapPort, ct);
            if (!imap.Ok) return imap; // IMAP 통과 후에만 SMTP — 잘못된 입력당 로그인 시도 횟수를 줄인다.

            var smtp = await VerifySmtpAsync(username, password, smtpHost, smtpPort, ct);
            return smtp;
        }

        private async Task<MailCredentialCheck> VerifyImapAsync(
            string username, string password, string host, int port, CancellationToken ct)
        {
            // IMAP 포트 143 은 STARTTLS 로 연결한다. STARTTLS 는 AUTH 전에 수행되므로 자격이 평문으로
            // 전송되지 않는다. 그 외 포트는 연결 즉시 SSL/TLS 로 연결한다.
            var imapSecure = port == 143
                ? MailKit.Security.SecureSocketOptions.StartTls
                : MailKit.Security.SecureSocketOptions.SslOnConnect;

            // Linked to the caller's token, so either the caller cancelling or the 25-second
            // budget ending stops connect, authenticate and disconnect.
            using var budget = CancellationTokenSource.CreateLinkedTokenSource(ct);
            budget.CancelAfter(PerLegTimeoutMs);

            try
            {
                // The client is disposed when the try block ends, whether the leg passed or threw.
                using var client = new MailKit.Net.Imap.ImapClient { Timeout = PerLegTimeoutMs };
#pragma warning disable SEC601 // 사용자 자격 검증은 MailTlsPolicy로 TLS를 강제한다
                MailTlsPolicy.Apply(client);
                await client.ConnectAsync(host, port, imapSecure, budget.Token);
                await client.AuthenticateAsync(username, password, budget.Token);
                // Disconnect runs inside the try, so an error while logging out is reported as a
                // failure even after authentication succeeded.
                await client.DisconnectAsync(quit: true, budget.Token);
#pragma warning restore SEC601
                _log.Info("[#2353] 연동 검증 IMAP 통과: {User}@{Host}:{Port}", UserForLog(username), host, port);
                return MailCredentialCheck.Success;
            }
            catch (Exception ex)
            {
                // Classification uses the caller's token, not the budget, so it can tell a user
                // cancel from a budget timeout.
                var failure = Classify(ex, ct);
                _log.Warn("[#2353] 연동 검증 IMAP 실패({Failure}) {User}@{Host}:{Port} — {Err}", failure, UserForLog(username), host, port, ex.Message);
                // The raw exception message goes back to the caller as Diagnostic, while the log
                // line uses the masked username.
                return new MailCredentialCheck(false, failure, MailCredentialStage.Imap, ex.Message);
            }
        }

        private async Task<MailCredentialCheck> VerifySmtpAsync(
            string username, string password, string host, int port, CancellationToken ct)
        {
            // Port 465 uses implicit TLS; every other port, 587 included, connects in plain text
            // and upgrades with STARTTLS before authenticating.
            var smtpSecure = port == 465
                ? MailKit.Security.SecureSocketOptions.SslOnConnect
                : MailKit.Security.SecureSocketOptions.StartTls;

            using var budget = CancellationTokenSource.CreateLinkedTokenSource(ct);
            budget.CancelAfter(PerLegTimeoutMs);

            try
            {
                using var client = new MailKit.Net.Smtp.SmtpClient { Timeout = PerLegTimeoutMs };
#pragma warning disable SEC601 // 사용자 자격 검증은 MailTlsPolicy로 TLS를 강제한다
                MailTlsPolicy.Apply(client);
                await client.ConnectAsync(host, port, smtpSecure, budget.Token);
                await client.AuthenticateAsync(username, password, budget.Token);
                await client.DisconnectAsync(quit: true, budget.Token);
#pragma warning restore SEC601
                _log.Info("[#2353] 연동 검증 SMTP 통과: {User}@{Host}:{Port}", UserForLog(username), host, port);
                return MailCredentialCheck.Success;
            }
            catch (Exception ex)
            {
                var failure = Classify(ex, ct);
                _log.Warn("[#2353] 연동 검증 SMTP 실패({Failure}) {User}@{Host}:{Port} — {Err}", failure, UserForLog(username), host, port, ex.Message);
                return new MailCredentialCheck(false, failure, MailCredentialStage.Smtp, ex.Message);
            }
        }

        /// <summary>
        /// Empty gives "-", a value containing '@' is masked, any other login ID is pseudonymised,
        /// and any exception from the privacy helpers gives "?".
        /// </summary>
        private static string UserForLog(string username)
        {
            // 이메일이면 마스킹, 이메일이 아닌 로그인 ID 는 가명화 — 원문 계정명이 로그에 쌓이지 않게 한다.
            try
            {
                if (string.IsNullOrEmpty(username)) return "-";
                return username.Contains('@')
                    ? ViewModels.LogPrivacy.MaskEmails(username)
                    : ViewModels.LogPrivacy.Pseudonym(username);
            }
            catch { return "?"; }
        }

        /// <summary>
        /// Switch arms are tried in order and the first matching type wins; unlisted exception
        /// types become Unknown.
        /// </summary>
        private static MailCredentialFailure Classify(Exception ex, CancellationToken outer)
        {
            return ex switch
            {
                // SSL/TLS 핸드셰이크 실패(인증서 신뢰 실패 포함)는 연결 실패로 본다.
                MailKit.Security.SslHandshakeException => MailCredentialFailure.Connection,
                MailKit.Security.AuthenticationException => MailCredentialFailure.Authentication,
                System.Net.Sockets.SocketException => MailCredentialFailure.Connection,
                IOException => MailCredentialFailure.Connection,
                TimeoutException => MailCredentialFailure.Connection,
                OperationCanceledException => outer.IsCancellationRequested
                    ? MailCredentialFailure.Canceled
                    : MailCredentialFailure.Connection, // 검증 단계 상한(PerLegTimeoutMs) 초과
                _ => MailCredentialFailure.Unknown,
            };
        }
    }

    /// <summary>
    /// UsernameRule decides whether SuggestLoginUsername reduces the email to its local part;
    /// EmailDomains are compared exactly against the part after '@'.
    /// </summary>
    public sealed record MailServicePreset(
        string Id,
        string ImapHost,
        int ImapPort,
        string SmtpHost,
        int SmtpPort,
        MailLoginUsernameRule UsernameRule,
        string[] EmailDomains);

    /// <summary>메일 프로바이더 ↔ 서버 라우팅 정책. 이메일 도메인 → provider 표시명·서버명 정규화, 단일 지점 조회 경로.</summary>
    public static class MailProviderPolicy
    {
        /// <summary>
        /// Exact domain lookup ignoring case; subdomains of these entries do not match.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> MicrosoftConsumerDomains = new(StringComparer.OrdinalIgnoreCase)
        {
            "outlook.com", "outlook.kr", "outlook.jp", "outlook.co.uk", "outlook.de", "outlook.fr",
            "hotmail.com", "hotmail.co.kr", "hotmail.co.jp", "hotmail.co.uk", "hotmail.de", "hotmail.fr",
            "live.com", "live.co.kr", "live.co.uk", "live.de", "live.fr",
            "msn.com"
        };

        private static readonly System.Collections.Generic.HashSet<string> GoogleDomains = new(StringComparer.OrdinalIgnoreCase)
        {
            "gmail.com", "googlemail.com",
        };

        // 이메일 도메인 → provider 표시명("google"|"outlook"). 미인식 도메인은 null. 서버명은 NormalizeToServer.
        public static string? DetectProviderFromDomain(string? email)
        {
            var trimmed = (email ?? string.Empty).Trim().ToLowerInvariant();
            var atIndex = trimmed.LastIndexOf('@');
            if (atIndex < 0) return null;
            var domain = trimmed[(atIndex + 1)..];
            if (domain.Length == 0) return null;
            if (GoogleDomains.Contains(domain)) return "google";
            if (MicrosoftConsumerDomains.Contains(domain)) return "outlook";
            return null;
        }

        // provider 값을 서버명("google"|"microsoft"|"custom")으로 정규화. 그 외 값은 소문자로 그대로 돌려준다.
        public static string? NormalizeToServer(string? provider)
        {
            // " Gmail " gives "google", an unrecognised value such as "Foo" comes back as "foo",
            // and blank input gives null.
            var p = (provider ?? string.Empty).Trim().ToLowerInvariant();
            if (p.Length == 0) return null;
            return p switch
            {
                "outlook" or "microsoft" => "microsoft",
                "gmail" or "google" => "google",
                "custom" => "custom",
                _ => p,
            };
        }

        public static bool IsKnownProvider(string? provider)
        {
            var p = (provider ?? string.Empty).Trim().ToLowerInvariant();
            // Only the four OAuth provider spellings count; "custom" and null return false.
            return p is "google" or "gmail" or "microsoft" or "outlook";
        }

        /// <summary>custom provider(앱 비밀번호)는 OAuth 토큰 대신 계정 비밀번호로 인증한다.</summary>
        public static bool UsesPasswordAuth(string? provider) =>
            string.Equals((provider ?? string.Empty).Trim(), "custom", StringComparison.OrdinalIgnoreCase);

        public static (string ImapHost, int ImapPort, string SmtpHost, int SmtpPort) ResolveHosts(string? provider)
        {
            // Unrecognised or null providers get empty host names with default ports 993 and 587.
            return (provider ?? string.Empty).Trim().ToLowerInvariant() switch
            {
                "google" or "gmail" => ("imap.gmail.com", 993, "smtp.gmail.com", 587),
                "microsoft" or "outlook" => ("outlook.office365.com", 993, "smtp.office365.com", 587),
                _ => (string.Empty, 993, string.Empty, 587),
            };
        }

        /// <summary>프리셋 검색: 서비스 id, IMAP/SMTP 호스트, 이메일 도메인 중 하나로 조회.</summary>
        public static MailServicePreset? ResolveServicePreset(string? hint)
        {
            // The key is lowercased, so the ordinal comparisons below match the lowercase preset
            // values regardless of input case.
            var key = (hint ?? string.Empty).Trim().ToLowerInvariant();
            if (key.Length == 0) return null;

            // 이메일 주소가 전달되면 도메인만 비교한다.
            var at = key.LastIndexOf('@');
            var domainPart = at >= 0 && at < key.Length - 1 ? key[(at + 1)..] : key;

            // Each preset is checked against id, IMAP host, SMTP host and then its domains, and
            // the first hit is returned.
            foreach (var preset in ServicePresets)
            {
                if (string.Equals(key, preset.Id, StringComparison.Ordinal)) return preset;
                if (string.Equals(key, preset.ImapHost, StringComparison.Ordinal)) return preset;
                if (string.Equals(key, preset.SmtpHost, StringComparison.Ordinal)) return preset;
                foreach (var domain in preset.EmailDomains)
                {
                    if (string.Equals(domainPart, domain, StringComparison.Ordinal)) return preset;
                }
            }

            return null;
        }

        /// <summary>호스트/서비스 명으로 login ID 규칙을 찾아 제안값 도출.</summary>
        public static string SuggestLoginUsername(string? hint, string email)
        {
            var fullEmail = (email ?? string.Empty).Trim();
            if (fullEmail.Length == 0) return string.Empty;

            // 힌트(IMAP host 등)로 먼저 조회하고, 없으면 이메일로 조회한다.
            var preset = ResolveServicePreset(hint) ?? ResolveServicePreset(fullEmail);
            // With no preset, or a rule other than LocalPart, the trimmed full email is the
            // suggestion.
            if (preset is null || preset.UsernameRule != MailLoginUsernameRule.LocalPart)
                return fullEmail;

            var at = fullEmail.LastIndexOf('@');
            return at > 0 ? fullEmail[..at] : fullEmail;
        }

        /// <summary>레거시 LoginUsername 비어있음 시 email 폴백.</summary>
        public static string ResolveLoginUsername(string? storedUsername, string email)
        {
            var candidate = (storedUsername ?? string.Empty).Trim();
            // Only the stored value is trimmed; the email fallback is returned unchanged.
            return candidate.Length > 0 ? candidate : email;
        }

        /// <summary>IMAP 호스트가 네이버 계열(정확 일치 또는 .naver.com 하위)이면 true.</summary>
        public static bool UsesLocalPartLogin(string? imapHost)
        {
            // "imap.naver.com" and "naver.com" return true, but "mynaver.com" returns false
            // because the suffix requires the leading dot; the presets are not consulted here.
            var host = (imapHost ?? string.Empty).Trim().ToLowerInvariant();
            return host == "naver.com" || host.EndsWith(".naver.com", StringComparison.Ordinal);
        }

        /// <summary>
        /// Presets are searched in array order, so an earlier entry wins when two could match.
        /// </summary>
        private static readonly MailServicePreset[] ServicePresets =
        [
            new MailServicePreset(
                Id: "naver",
                ImapHost: "imap.naver.com",
                ImapPort: 993,
                SmtpHost: "smtp.naver.com",
                SmtpPort: 587,
                UsernameRule: MailLoginUsernameRule.LocalPart,
                EmailDomains: ["naver.com"]),
        ];
    }

    /// <summary>연동 마법사의 단일 OAuth 비행. 토큰은 남기지 않고 Verifier(32B crypto-random base64url) 와 S256 Challenge, 시작 시각만 보관한다.</summary>
    public sealed class OAuthFlight
    {
        /// <summary>
        /// 32 random bytes in unpadded base64url, which is always 43 characters.
        /// </summary>
        public string Verifier { get; }
        public string Challenge { get; }
        public DateTime StartedUtc { get; }

        internal bool Finishing { get; set; }

        /// <summary>
        /// The challenge is derived once from the verifier here, so the two always belong together
        /// for the life of the flight.
        /// </summary>
        private OAuthFlight(string verifier, DateTime startedUtc)
        {
            Verifier = verifier;
            Challenge = ChallengeFor(verifier);
            StartedUtc = startedUtc;
        }

        /// <summary>
        /// The start time is supplied by the caller rather than read from the clock, and StartedUtc
        /// stores it unchanged.
        /// </summary>
        public static OAuthFlight Create(DateTime nowUtc) =>
            new OAuthFlight(Base64Url(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32)), nowUtc);

        /// <summary>검증자의 S256 challenge(base64url 무패딩, RFC 7636 PKCE 산식).</summary>
        public static string ChallengeFor(string verifier) =>
            Base64Url(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.ASCII.GetBytes(verifier)));

        /// <summary>
        /// Standard base64 with '=' padding removed and '+' and '/' replaced by '-' and '_', giving
        /// the URL-safe form PKCE expects; a 32-byte SHA-256 hash also comes out as 43 characters.
        /// </summary>
        private static string Base64Url(byte[] bytes) =>
            Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }
}
