/*
 * Sends one MimeMessage for an account and reports the outcome as a string: null means success,
 * any other value is an error text, and SendUnverifiedError marks a send that may or may not have
 * gone out. SendAsync reads the account's provider first and hands Microsoft hosts to the Graph
 * sender unless the provider uses password auth. Everything else goes through up to three
 * TrySmtpOnceAsync attempts, each classified as success, permanent, transient or ambiguous. After
 * an ambiguous attempt the Sent folder is searched for the X-Lanrera-Client-ID header stamped by
 * EnsureClientId, and the message is resent only when that copy is still missing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Lanrera.Windows.Imap;
using Lanrera.Windows.Imap.Sync;
using Lanrera.Windows.Logger;
using Lanrera.Windows.Manager.Auth;
using Lanrera.Windows.Models;
using Lanrera.Windows.Repositories;
using Lanrera.Windows.Utilities;
using Lanrera.Windows.ViewModels;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using ImapSecureSocketOptions = MailKit.Security.SecureSocketOptions;

namespace Lanrera.Windows.EmailLogic
{
    /// <summary>
    /// Holds no per-send state. Each SendAsync call builds its own client, progress tracker and
    /// client ID, so one instance can serve several sends.
    /// </summary>
    public sealed class SmtpSender
    {
        private readonly AccessTokenManager _tokens;
        private readonly GraphMailSender _graph;
        private readonly ImapLogger _log;
        private readonly IUserRepository _users;
        private readonly CredentialStorage _credentials;
        private readonly LanreraImapClientFactory _imapFactory;
        private readonly IServiceProvider? _services;

        /// <summary>
        /// Each attempt calls this for a fresh client and disposes it at the end of that attempt,
        /// so the factory must return a new instance on every call.
        /// </summary>
        internal Func<SmtpClient> ClientFactory { get; set; } = () => new SmtpClient();

        /// <summary>
        /// Every wait in this class goes through this delegate: the 2 s retry pause and the 5 s and
        /// 25 s Sent-folder checks. Replacing it changes all of these timings at once.
        /// </summary>
        internal Func<int, CancellationToken, Task> DelayAsync { get; set; } = Task.Delay;

        public const string TokenMissingError = "no access token";

        /// <summary>
        /// Returned instead of a plain failure whenever some attempt wrote all message data without
        /// getting a reply. Callers can use it to tell "maybe sent" apart from "not sent".
        /// </summary>
        public const string SendUnverifiedError = "smtp send unverified (no reply after message data · sent folder not confirmed)";

        /// <summary>
        /// The first Sent-folder lookup after an ambiguous attempt runs 5 s later. If that lookup
        /// finds nothing, a second one follows 25 s after it, so up to 30 s pass before any resend.
        /// </summary>
        private const int AmbiguousVerifyDelayMs = 5_000;

        private const int AmbiguousRecheckDelayMs = 25_000;

        /// <summary>
        /// Counts whole SMTP attempts, including those retried after an ambiguous attempt.
        /// </summary>
        private const int MaxAttempts = 3;

        private const int RetryDelayMs = 2_000;

        /// <summary>
        /// Limits the detached Sent-folder append. The timeout comes from its own token source, so
        /// cancelling the caller's send token does not stop the append.
        /// </summary>
        private const int SentAppendTimeoutSeconds = 60;

        public SmtpSender(
            AccessTokenManager tokens,
            GraphMailSender graph,
            ImapLogger log,
            IUserRepository users,
            CredentialStorage credentials,
            LanreraImapClientFactory imapFactory,
            IServiceProvider? services = null)
        {
            _tokens = tokens;
            _graph = graph;
            _log = log;
            _users = users;
            _credentials = credentials;
            _imapFactory = imapFactory;
            _services = services;
            // The token source is set here instead of on the property so it can capture the
            // injected AccessTokenManager. TrySmtpOnceAsync calls it again on every attempt.
            AccessTokenSource = email => _tokens.GetAccessTokenAsync(email);
        }

        internal Func<string, Task<string?>> AccessTokenSource { get; set; }

        /// <summary>
        /// A lookup set here is used first; when none is set, ResolveSentLookup asks the service
        /// provider for one on each ambiguous attempt.
        /// </summary>
        internal ISentLookupService? SentLookup { get; set; }

        /// <summary>
        /// Matches by substring without case, so "smtp.office365.com" and "smtp-mail.outlook.com"
        /// both count; a null or empty host never does.
        /// </summary>
        private static bool IsMicrosoftHost(string? host)
        {
            return !string.IsNullOrEmpty(host)
                && (host!.Contains("office365", StringComparison.OrdinalIgnoreCase)
                    || host.Contains("outlook", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Retries only transient failures. A permanent failure, or an ambiguous attempt that
        /// cannot be ruled out, ends the loop at once so a delivered message is never sent twice.
        /// Trace: attempt 1 writes all data and times out, then both lookups return NotFound, so
        /// attempt 2 runs; if attempt 2 gets a 550, the earlier attempt may still have gone out, so
        /// the result is SendUnverifiedError instead of the 550 text.
        /// </summary>
        public async Task<string?> SendAsync(string accountEmail, string? smtpHost, int smtpPort, MimeMessage message, CancellationToken ct = default)
        {
            // A failed account read leaves routingProvider null, and the routing decision below
            // then rests on the host name and the policy's answer for a null provider.
            string? routingProvider = null;
            try
            {
                var acct = await _users.GetAsync(accountEmail, ct);
                routingProvider = acct?.Provider;
            }
            catch (Exception ex)
            {
                _log.Warn("SMTP provider 조회 실패(라우팅은 host 기준 유지) {Email}: {Err}", accountEmail, ex.Message);
            }

            // The Graph result is returned as is, with none of the retry or ambiguity handling
            // below.
            if (!MailProviderPolicy.UsesPasswordAuth(routingProvider) && IsMicrosoftHost(smtpHost))
            {
                _log.Info("Routing send via Microsoft Graph for {Email} (Outlook SMTP AUTH 회피)", accountEmail);
                return await _graph.SendAsync(accountEmail, message, ct);
            }

            // The ID is stamped on the message before the first attempt, so every copy that
            // reaches the server carries the same value for the Sent-folder search.
            var clientId = EnsureClientId(message);
            string? lastError = null;

            // This flag stays true once set. Every later exit (permanent failure, cancellation, or
            // running out of attempts) then turns into SendUnverifiedError.
            bool anyAmbiguous = false;
            int lastAttempt = 0;
            try
            {
                // lastAttempt is kept outside the loop so the cancellation handler below can log
                // which attempt was running when the token fired.
                for (int attempt = 0; attempt < MaxAttempts; attempt++)
                {
                    lastAttempt = attempt + 1;
                    var r = await TrySmtpOnceAsync(accountEmail, smtpHost, smtpPort, message, attempt + 1, ct);
                    if (r.Ok) return null;

                    lastError = r.Error;

                    if (r.Permanent)
                    {
                        // A rejection on this attempt says nothing about an earlier attempt that
                        // wrote all its data, so the result stays unverified.
                        if (anyAmbiguous)
                        {
                            _log.Error("[SMTP] 확인 불가 — 앞 회차가 응답 없이 끝났고 이번 회차는 거절 · 앞 회차가 나갔을 수 있어 실패로 단정하지 않는다 {Diag} host={Host} attempt={Attempt}/{Max} cid={Cid}",
                                r.Diag, smtpHost, attempt + 1, MaxAttempts, clientId ?? "-");
                            return SendUnverifiedError;
                        }
                        _log.Error("SMTP permanent failure for {Email}: {Diag}", LogPrivacy.MaskEmails(accountEmail), r.Diag);
                        return r.Error;
                    }

                    // No fixed retry delay runs on this path, because VerifyAfterAmbiguousAsync
                    // has already waited 5 s and 25 s before any resend.
                    if (r.Ambiguous)
                    {
                        anyAmbiguous = true;

                        // TrySmtpOnceAsync returns an ambiguous result instead of throwing when
                        // the caller cancels after all data was written. This check catches that
                        // case so the send is reported as unverified, not as cancelled.
                        if (ct.IsCancellationRequested)
                        {
                            _log.Error("[SMTP] 확인 불가 — 메시지를 다 보낸 뒤 응답을 기다리다 취소됐다 · 나갔을 수 있어 취소로 단정하지 않는다 {Diag} host={Host} attempt={Attempt}/{Max} cid={Cid}",
                                r.Diag, smtpHost, attempt + 1, MaxAttempts, clientId ?? "-");
                            return SendUnverifiedError;
                        }

                        var lookup = SentLookup ?? ResolveSentLookup();
                        bool canVerify = CanVerifySent(r.Provider);
                        // Verification needs three things: a provider whose server keeps a Sent
                        // copy, an available lookup service, and a client ID. If any is missing,
                        // the code gives up rather than risk a duplicate send.
                        if (!canVerify || lookup == null || string.IsNullOrEmpty(clientId))
                        {
                            _log.Error("[SMTP] 발송 확인 불가 — 메시지를 다 보낸 뒤 응답이 없었고 이 계정은 보낸편지함으로 확인할 길이 없다 · 다시 보내지 않는다(이중 발송 방지) {Diag} host={Host} attempt={Attempt}/{Max} provider={Provider} lookup={Lookup} cid={Cid}",
                                r.Diag, smtpHost, attempt + 1, MaxAttempts, r.Provider ?? "-", lookup == null ? "none" : "ok", clientId ?? "-");
                            return SendUnverifiedError;
                        }
                        var (presence, presenceText) = await VerifyAfterAmbiguousAsync(lookup, accountEmail, clientId!, ct);
                        if (presence == SentLookupResult.Found)
                        {
                            _log.Info("[SMTP] 응답을 못 받은 발송이 보낸편지함에 있다 — 다시 보내지 않고 성공 처리 {Diag} host={Host} attempt={Attempt}/{Max} verified={Verified} cid={Cid}",
                                r.Diag, smtpHost, attempt + 1, MaxAttempts, presenceText, clientId);
                            return null;
                        }
                        else if (presence != SentLookupResult.NotFound || attempt >= MaxAttempts - 1)
                        {
                            _log.Error("[SMTP] 발송 확인 불가 — 응답이 없었고 보낸편지함에서 찾지 못했다 · 다시 보내지 않는다(이중 발송 방지) {Diag} host={Host} attempt={Attempt}/{Max} verified={Verified} cid={Cid}",
                                r.Diag, smtpHost, attempt + 1, MaxAttempts, presenceText, clientId);
                            return SendUnverifiedError;
                        }
                        _log.Warn("SMTP send 재시도 {Attempt}/{Max} for {Email}: {Diag} verified={Verified}",
                            attempt + 1, MaxAttempts, LogPrivacy.MaskEmails(accountEmail), r.Diag, presenceText);
                    }
                    else if (attempt < MaxAttempts - 1)
                    {
                        _log.Warn("SMTP send 재시도 {Attempt}/{Max} for {Email}: {Diag}",
                            attempt + 1, MaxAttempts, LogPrivacy.MaskEmails(accountEmail), r.Diag);
                        await DelayAsync(RetryDelayMs, ct);
                    }
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested && anyAmbiguous)
            {
                _log.Error("[SMTP] 확인 불가 — 응답 없이 끝난 회차 뒤 취소됐다 · 앞 회차가 나갔을 수 있어 취소로 단정하지 않는다 host={Host} attempt={Attempt}/{Max} account={Account} cid={Cid}",
                    smtpHost, lastAttempt, MaxAttempts, LogPrivacy.MaskEmails(accountEmail), clientId ?? "-");
                return SendUnverifiedError;
            }

            if (anyAmbiguous)
            {
                _log.Error("[SMTP] 확인 불가 — {Max}회 모두 실패했지만 응답 없이 끝난 회차가 있어 실패로 단정하지 않는다 host={Host} account={Account} cid={Cid}",
                    MaxAttempts, smtpHost, LogPrivacy.MaskEmails(accountEmail), clientId ?? "-");
                return SendUnverifiedError;
            }
            _log.Error("[SMTP] 발송 실패 — {Max}회 모두 일시 실패 host={Host} account={Account}",
                MaxAttempts, smtpHost, LogPrivacy.MaskEmails(accountEmail));
            // lastError holds the text of the last transient attempt, so the fallback string
            // appears only if no attempt set an error.
            return lastError ?? "smtp send failed";
        }

        /// <summary>
        /// This reads whether the provider's server keeps its own Sent copy. Without that copy a
        /// missing message proves nothing, so it cannot justify a resend.
        /// </summary>
        internal static bool CanVerifySent(string? provider) =>
            SentLookupService.ServerSavesSentCopy(provider);

        /// <summary>
        /// Returns null when there is no service provider, when none is registered, or when
        /// resolution throws. SendAsync treats all three the same way: verification is not
        /// possible.
        /// </summary>
        private ISentLookupService? ResolveSentLookup()
        {
            try
            {
                return _services?.GetService(typeof(ISentLookupService)) as ISentLookupService;
            }
            catch (Exception ex)
            {
                _log.Debug("[SMTP] 보낸편지함 조회 해석 실패 — 확인 길 없음으로 둔다 code={Code}", ex.GetType().Name);
                return null;
            }
        }

        /// <summary>
        /// The presence text records the path taken. For example, NotFound followed by Found gives
        /// "not_found→found", and SendAsync treats that as success.
        /// </summary>
        private async Task<(SentLookupResult Presence, string PresenceText)> VerifyAfterAmbiguousAsync(
            ISentLookupService lookup, string accountEmail, string clientId, CancellationToken ct)
        {
            await DelayAsync(AmbiguousVerifyDelayMs, ct);

            // Only NotFound leads to the recheck; Found or Error after the first delay is returned
            // at once.
            var first = await LookupOnceAsync(lookup, accountEmail, clientId, ct);
            if (first != SentLookupResult.NotFound)
            {
                return (first, PresenceText(first));
            }

            await DelayAsync(AmbiguousRecheckDelayMs, ct);

            var second = await LookupOnceAsync(lookup, accountEmail, clientId, ct);
            return (second, $"not_found→{PresenceText(second)}");
        }

        /// <summary>
        /// Turns lookup exceptions into SentLookupResult.Error, which SendAsync reports as
        /// unverified. A cancellation of the caller's own token is still rethrown so the send can
        /// stop.
        /// </summary>
        private async Task<SentLookupResult> LookupOnceAsync(
            ISentLookupService lookup, string accountEmail, string clientId, CancellationToken ct)
        {
            try
            {
                return await lookup.LookupAsync(accountEmail, clientId, null, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                _log.Warn("[SMTP] 보낸편지함 확인 예외 → unknown code={Code} cid={Cid}",
                    ex.GetType().Name, clientId);
                return SentLookupResult.Error;
            }
        }

        private static string PresenceText(SentLookupResult r) => r switch
        {
            SentLookupResult.Found => "found",
            SentLookupResult.NotFound => "not_found",
            _ => "unknown",
        };

        /// <summary>
        /// If the message already has a non-blank header, that value is kept, so sending the same
        /// MimeMessage again reuses its ID. If adding the header fails, null is returned, and
        /// SendAsync then cannot verify an ambiguous attempt.
        /// </summary>
        private string? EnsureClientId(MimeMessage message)
        {
            try
            {
                var existing = message.Headers["X-Lanrera-Client-ID"]?.Trim();
                if (!string.IsNullOrEmpty(existing))
                {
                    return existing;
                }

                // A new GUID string per message makes it unlikely that the lookup matches a
                // different message in the Sent folder.
                var cid = Guid.NewGuid().ToString();
                message.Headers.Add("X-Lanrera-Client-ID", cid);
                return cid;
            }
            catch (Exception ex)
            {
                _log.Warn(ex, "[SMTP] 확인 열쇠(X-Lanrera-Client-ID) 붙이기 실패 — 응답을 못 받으면 확인 없이 「확인 불가」 로 끝난다");
                return null;
            }
        }

        /// <summary>
        /// Builds a short diagnostic line from the exception. It holds the exception type, a
        /// status, the MailKit error code, and an enhanced status code when one appears. Example:
        /// an SmtpCommandException with status 550 whose message contains "5.1.1" gives
        /// "code=SmtpCommandException status=550 smtpCode=… enh=5.1.1".
        /// </summary>
        private static string SmtpErr(Exception ex)
        {
            try
            {
                // MailKit may wrap the command exception, so one level of InnerException is also
                // checked.
                var smtpEx = ex as SmtpCommandException ?? ex.InnerException as SmtpCommandException;
                var raw = smtpEx?.Message ?? ex.Message ?? string.Empty;
                string status;
                if (smtpEx != null) status = ((int)smtpEx.StatusCode).ToString(CultureInfo.InvariantCulture);
                else if (ex is ImapCommandException imapCmd) status = imapCmd.Response.ToString();
                else
                {
                    // Without a typed status, a leading three-digit code is taken from the message
                    // text. In "554 rejected" this gives 554, while "5.7.1 denied" gives "-"
                    // because the digits are followed by a dot.
                    var leadMatch = LeadingStatusRx.Match(raw);
                    status = leadMatch.Success ? leadMatch.Groups[1].Value : "-";
                }

                var enhMatch = EnhancedStatusRx.Match(raw);
                return $"code={ex.GetType().Name} status={status} smtpCode={smtpEx?.ErrorCode.ToString() ?? "-"}"
                    + (enhMatch.Success ? $" enh={enhMatch.Value}" : string.Empty);
            }
            catch (Exception fail)
            {
                // The regexes have a 50 ms timeout. A timeout or any other error while summarising
                // ends here, and only the exception type is kept.
                Serilog.Log.Debug(fail, "[SMTP] 오류 판정 값 요약 실패 — 종류만 남긴다 code={Code}", ex.GetType().Name);
                return $"code={ex.GetType().Name} status=- smtpCode=-";
            }
        }

        /// <summary>
        /// Port 465 uses implicit TLS; every other port (587, 25 or any custom one) is asked to
        /// upgrade with STARTTLS.
        /// </summary>
        internal static ImapSecureSocketOptions SecureOptionsFor(int smtpPort) =>
            smtpPort == 465 ? ImapSecureSocketOptions.SslOnConnect : ImapSecureSocketOptions.StartTls;

        /// <summary>
        /// Ok means delivered. Permanent stops the retry loop. Ambiguous means all message data was
        /// written but no reply came back. Diag is the log summary, and Provider feeds
        /// CanVerifySent.
        /// </summary>
        private readonly record struct SmtpAttempt(
            bool Ok,
            bool Permanent,
            bool Ambiguous,
            string? Error,
            string Diag,
            string? Provider);

        /// <summary>
        /// The account, password or token is fetched anew on each attempt. A retry after a
        /// stale-token rejection can therefore authenticate with a token the probe has refreshed.
        /// </summary>
        private async Task<SmtpAttempt> TrySmtpOnceAsync(string accountEmail, string? smtpHost, int smtpPort, MimeMessage message, int attempt, CancellationToken ct)
        {
            var account = await _users.GetAsync(accountEmail, ct);
            var provider = account?.Provider;
            var loginUsername = MailProviderPolicy.ResolveLoginUsername(account?.LoginUsername, accountEmail);
            string? customPassword = null;
            string? usedOAuthToken = null;

            SaslMechanism? auth = null;
            // Password-auth providers read an app password stored under the lowercased address. A
            // failed read is transient and retried; a password that is provably absent is
            // permanent.
            if (MailProviderPolicy.UsesPasswordAuth(provider))
            {
                var state = LanreraImapClientFactory.ClassifyCustomCredential(
                    _credentials.TryGetSecret(accountEmail.ToLowerInvariant(), out var appPassword), appPassword);
                if (state == LanreraImapClientFactory.CustomCredentialState.ReadFailed)
                {
                    _log.Warn("App password read failed (transient, not absent) for custom SMTP {Email}", accountEmail);
                    return new SmtpAttempt(false, false, false, "app password read failed (custom, transient)", "code=app_password_read_failed", provider);
                }
                if (state == LanreraImapClientFactory.CustomCredentialState.ProvenAbsent)
                {
                    _log.Warn("No app password for custom SMTP {Email}", accountEmail);
                    MailAuthFailureReporter.ReportMissingAppPassword(accountEmail, provider, "smtp", _log);
                    return new SmtpAttempt(false, true, false, "no app password (custom)", "code=no_app_password", provider);
                }
                customPassword = appPassword;
            }
            else
            {
                // A missing token is treated as permanent, so no further attempts run with no
                // token.
                var accessToken = await AccessTokenSource(accountEmail);
                if (accessToken == null)
                {
                    _log.Warn("No access token for SMTP send {Email}", accountEmail);
                    return new SmtpAttempt(false, true, false, TokenMissingError, "code=token_missing", provider);
                }
                usedOAuthToken = accessToken;
                auth = new SaslMechanismOAuth2(accountEmail, accessToken);
            }

            var secure = SecureOptionsFor(smtpPort);

            // The using declaration disposes the client when this attempt returns, both on the
            // success path and from any of the catch blocks.
            using var client = ClientFactory();

            // MailKit reports the bytes written during the DATA phase to this tracker. The catch
            // blocks use it to decide whether a failure happened after the full message left the
            // client.
            var data = new DataProgress();
            try
            {
                MailTlsPolicy.Apply(client);

                await client.ConnectAsync(smtpHost!, smtpPort, secure, ct);
                if (customPassword != null)
                {
                    await client.AuthenticateAsync(loginUsername, customPassword, ct);
                }
                else
                {
                    await client.AuthenticateAsync(auth!, ct);
                }
                MailAuthFailureReporter.ClearOnAuthSuccess(accountEmail, _log);
                // Auth-failure state is cleared as soon as authentication succeeds, even if the
                // send that follows then fails.
                await client.SendAsync(message, ct, data);
            }
            catch (AuthenticationException authEx)
            {
                var authErr = SmtpErr(authEx);
                _log.Error("SMTP auth failed {Diag} host={Host} attempt={Attempt}/{Max} account={Account}",
                    authErr, smtpHost, attempt, MaxAttempts, LogPrivacy.MaskEmails(accountEmail));
                // For OAuth, the probe decides whether the rejected token was only stale. A
                // Recoverable verdict makes the failure transient, so the next attempt fetches a
                // token again.
                if (customPassword == null)
                {
                    var authVerdict = await MailAuthFailureReporter.ProbeAsync(
                        accountEmail, provider, usedOAuthToken, "smtp", "smtp_535",
                        _tokens, _log).ConfigureAwait(false);
                    if (authVerdict.Verdict == MailAuthVerdict.Recoverable)
                    {
                        _log.Warn("SMTP auth 실패가 stale 토큰이었음 — 일시 실패로 낮춰 재시도 {Email}",
                            LogPrivacy.MaskEmails(accountEmail));
                        return new SmtpAttempt(false, false, false, "SMTP " + authErr, authErr + " stale=true", provider);
                    }
                }
                else
                {
                    MailAuthFailureReporter.ReportAppPasswordRejected(accountEmail, provider, "smtp", "smtp_535", _log);
                }
                // Every auth failure that is not downgraded, whether the app password was rejected
                // or the OAuth verdict was not Recoverable, is permanent.
                return new SmtpAttempt(false, true, false, "SMTP " + authErr, authErr, provider);
            }
            catch (SmtpCommandException serverEx) when ((int)serverEx.StatusCode >= 500)
            {
                // A 5xx reply is a definite server answer, so it is permanent and never ambiguous,
                // even when the data had already been written.
                var serverErr = SmtpErr(serverEx);
                _log.Error("SMTP 5xx permanent status={Status} code={Code} host={Host} attempt={Attempt}/{Max}",
                    (int)serverEx.StatusCode, serverEx.ErrorCode.ToString(), smtpHost, attempt, MaxAttempts);
                return new SmtpAttempt(false, true, false, "SMTP " + serverErr, serverErr, provider);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Once all data has been written, a cancellation is reported as an ambiguous
                // result instead of being thrown. SendAsync then returns SendUnverifiedError.
                if (data.AllWritten)
                {
                    _log.Warn("[SMTP] 발송 취소 — 메시지를 다 보낸 뒤라 나갔을 수 있다 code=cancelled data=all host={Host} attempt={Attempt}/{Max}",
                        smtpHost, attempt, MaxAttempts);
                    return new SmtpAttempt(false, false, true, "smtp send canceled after message data", "code=cancelled data=all", provider);
                }
                _log.Info("[SMTP] 발송 취소 — 재시도하지 않는다 host={Host} attempt={Attempt}/{Max}",
                    smtpHost, attempt, MaxAttempts);
                throw;
            }
            catch (Exception ex)
            {
                // An SmtpCommandException means the server did reply, so only other failures after
                // the full write count as ambiguous. For example, a socket reset while waiting for
                // the 250 reply counts; a 451 does not.
                var ambiguous = data.AllWritten && ex is not SmtpCommandException;
                var err = SmtpErr(ex);
                var diag = $"{err} data={(data.AllWritten ? "all" : data.Transferred > 0 ? "partial" : "none")}";
                // These two SMTP exception types are logged without a stack trace; all other
                // exceptions are logged with one.
                var smtpProtocolTransient = ex is SmtpCommandException || ex is SmtpProtocolException;
                if (smtpProtocolTransient)
                {
                    _log.Warn("SMTP send failed (transient) {Diag} ambiguous={Ambiguous} host={Host} attempt={Attempt}/{Max}",
                        diag, ambiguous, smtpHost, attempt, MaxAttempts);
                }
                else
                {
                    _log.Warn(ex, "SMTP send failed (transient) {Diag} ambiguous={Ambiguous} host={Host} attempt={Attempt}/{Max}",
                        diag, ambiguous, smtpHost, attempt, MaxAttempts);
                }
                return new SmtpAttempt(false, false, ambiguous, "SMTP " + err, diag, provider);
            }

            // The message has already been accepted at this point, so a failed QUIT is only logged
            // and does not change the result.
            try
            {
                await client.DisconnectAsync(quit: true, ct);
            }
            catch (Exception disconnectEx)
            {
                _log.Warn("[SMTP] 발송 뒤 연결 종료 실패 — 발송은 됨 code={Kind} host={Host} attempt={Attempt}/{Max}",
                    disconnectEx.GetType().Name, smtpHost, attempt, MaxAttempts);
            }

            _log.Info("SMTP sent {Subject} for {Email}", LogPrivacy.Shape(message.Subject), LogPrivacy.MaskEmails(accountEmail));

            // Only password-auth providers get a client-side append to the Sent folder, which is
            // the same condition ShouldAppendToSent checks.
            if (ShouldAppendToSent(provider))
            {
                FireSentAppend(accountEmail, account, message);
            }
            return new SmtpAttempt(true, false, false, null, "ok", provider);
        }

        internal static bool ShouldAppendToSent(string? provider) =>
            MailProviderPolicy.UsesPasswordAuth(provider);

        /// <summary>
        /// Prefers a folder with the \Sent attribute; if none has it, takes the first folder whose
        /// mapped role is "sent". Null entries are dropped, and a null list or no match returns
        /// null.
        /// </summary>
        internal static IMailFolder? SelectSentFolder(IEnumerable<IMailFolder?> folders)
        {
            if (folders == null) return null;
            var nonNull = folders.Where(static f => f != null).Cast<IMailFolder>().ToList();

            foreach (var f in nonNull)
            {
                if (f!.Attributes.HasFlag(FolderAttributes.Sent)) return f;
            }
            foreach (var f in nonNull)
            {
                if (string.Equals(FolderRoleMapper.FromMailFolder(f), "sent", StringComparison.Ordinal))
                    return f;
            }
            return null;
        }

        /// <summary>
        /// The append runs detached and its task is discarded, so SendAsync returns without waiting
        /// for it. AppendToSentFolderAsync logs failures inside its own catch instead of throwing
        /// them.
        /// </summary>
        private void FireSentAppend(string accountEmail, UserEntity? account, MimeMessage message)
        {
            _ = Task.Run(async () =>
            {
                // The timeout is measured from when the background task starts, and the token
                // source is disposed once the append finishes.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(SentAppendTimeoutSeconds));
                await AppendToSentFolderAsync(accountEmail, account, message, cts.Token).ConfigureAwait(false);
            });
        }

        private async Task AppendToSentFolderAsync(string accountEmail, UserEntity? account, MimeMessage message, CancellationToken ct)
        {
            string folderName = "-";
            try
            {
                // A blank stored IMAP host falls back to the provider's default host. If neither
                // exists, the append is skipped.
                var host = string.IsNullOrWhiteSpace(account?.ImapHost)
                    ? MailProviderPolicy.ResolveHosts(account?.Provider).ImapHost
                    : account!.ImapHost;
                if (string.IsNullOrEmpty(host))
                {
                    _log.Warn("[SentAppend] {Email} IMAP host 미해석 → 스킵 (provider={Provider})", accountEmail, account?.Provider ?? "-");
                    return;
                }
                // A missing or non-positive stored port falls back to 993.
                var port = account is { ImapPort: > 0 } ? account.ImapPort : 993;

                using var client = await _imapFactory.ConnectAsync(accountEmail, host!, port, ct).ConfigureAwait(false);

                var candidates = new List<IMailFolder?>();
                try
                {
                    // Lists the personal root and then one level of children. Sent folders nested
                    // deeper are not searched here.
                    var top = await ImapNamespaces.PersonalRoot(client).GetSubfoldersAsync(StatusItems.None, false, ct).ConfigureAwait(false);
                    candidates.AddRange(top);
                    foreach (var parent in top)
                    {
                        // Listing is skipped for parents without \HasChildren. A failed child
                        // listing is logged and the rest of the candidates are still used.
                        if (!parent.Attributes.HasFlag(FolderAttributes.HasChildren)) continue;
                        try
                        {
                            var subs = await parent.GetSubfoldersAsync(StatusItems.None, false, ct).ConfigureAwait(false);
                            candidates.AddRange(subs);
                        }
                        catch (Exception childEx)
                        {
                            _log.Warn("[SentAppend] {Email} 하위 폴더 LIST 실패(무시) parent={Parent}: {Err}",
                                LogPrivacy.MaskEmails(accountEmail), LogPrivacy.ShapeTagged(parent.FullName), SmtpErr(childEx));
                        }
                    }
                }
                catch (Exception listEx)
                {
                    _log.Warn("[SentAppend] {Email} 폴더 LIST 실패 → SpecialFolder.Sent 폴백: {Err}", LogPrivacy.MaskEmails(accountEmail), SmtpErr(listEx));
                }

                // If the listing failed, candidates may be empty or partial. The
                // SpecialFolder.Sent lookup below is the fallback.
                var sent = SelectSentFolder(candidates);
                if (sent == null)
                {
                    try { sent = client.GetFolder(SpecialFolder.Sent); }
                    catch (Exception specEx) { _log.Warn("[SentAppend] {Email} SpecialFolder.Sent 폴백 실패: {Err}", LogPrivacy.MaskEmails(accountEmail), SmtpErr(specEx)); }
                }

                if (sent == null)
                {
                    _log.Warn("[SentAppend] {Email} Sent 폴더 미해석 → 스킵 (LIST {N}개 검사)", accountEmail, candidates.Count);
                    return;
                }

                folderName = sent.FullName;
                // The folder is opened read-write before the append, and the copy is stored with
                // the Seen flag and the current UTC time.
                await sent.OpenAsync(FolderAccess.ReadWrite, ct).ConfigureAwait(false);
                var uid = await sent.AppendAsync(message, MessageFlags.Seen, DateTimeOffset.UtcNow, ct).ConfigureAwait(false);
                // The UID may be null, in which case "none" is logged.
                _log.Info("[SentAppend] {Email} → {Folder} 저장 완료 (uid={Uid})", accountEmail, folderName, uid?.Id.ToString() ?? "none");
            }
            catch (Exception ex)
            {
                _log.Warn("[SentAppend] {Email} 서버 Sent 저장 실패(무시) folder={Folder} reason={Err}",
                    LogPrivacy.MaskEmails(accountEmail), folderName, SmtpErr(ex));
            }
        }

        /// <summary>
        /// Matches a three-digit 2xx–5xx reply code at the start of the text, ignoring leading
        /// spaces. The negative lookahead rejects cases like "5.7.1" or "5501".
        /// </summary>
        private static readonly Regex LeadingStatusRx = new(
            @"^\s*([2-5]\d\d)(?![\d.])", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(50));
        /// <summary>
        /// Matches an enhanced status code such as 5.7.1 or 4.4.2 anywhere in the text, but not
        /// when it sits inside a longer dotted number like an IP address.
        /// </summary>
        private static readonly Regex EnhancedStatusRx = new(
            @"(?<![\d.])[245]\.\d{1,3}\.\d{1,3}(?![\d.])", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(50));

        private sealed class DataProgress : ITransferProgress
        {
            public long Transferred;
            /// <summary>
            /// -1 means the total size has not been reported; the single-argument Report never sets
            /// it.
            /// </summary>
            public long Total = -1;
            public void Report(long bytesTransferred, long totalSize)
            {
                Transferred = bytesTransferred;
                Total = totalSize;
            }
            public void Report(long bytesTransferred) => Transferred = bytesTransferred;
            /// <summary>
            /// With no known total, any bytes written count as all. Examples: Total=-1,
            /// Transferred=1 gives true; Total=1000, Transferred=600 gives false; Transferred=0
            /// always gives false.
            /// </summary>
            public bool AllWritten => Transferred > 0 && (Total <= 0 || Transferred >= Total);
        }
    }
}
