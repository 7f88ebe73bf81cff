using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using Microsoft.Extensions.DependencyInjection;
using Lanrera.Windows.Core;
using Lanrera.Windows.Insights;
using Lanrera.Windows.Logger;
using Lanrera.Windows.Utilities;
using Lanrera.Windows.Repositories;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Windows.Manager.Auth;

/// <summary>
/// Handles the owluapp:// deep link URI scheme.
/// Callback formats the server sends (all tokens/codes are in the URI FRAGMENT,
/// which the browser never sends to any server):
///
///   owluapp://login-complete#code=&lt;one-time&gt;   login flow finished — exchange the code
///   owluapp://login-error#reason=...                login flow failed
///   owluapp://account-linked#code=&lt;one-time&gt;   second mailbox linked — exchange the code
///   owluapp://account-link-error#reason=...         mailbox link failed
///   owluapp://org-invite?token=X                 org invitation
///
/// The provider is never in the URI — the server already knows it from the OAuth state.
/// </summary>
public sealed class DeepLinkManager
{
    /// <summary>URI scheme the desktop app handles.</summary>
    internal const string SchemeName = "owluapp";

    private readonly IServiceProvider _services;
    private readonly AuthLogger _log;

    /// <summary>
    /// A deep link that arrives while the user is still logged out must not be dropped.
    /// The invite query text is held here until the session token is set, then accepted once.
    /// </summary>
    private string? _pendingInviteToken;
    private IDisposable? _loginSub;

    /// <summary>
    /// 같은 딥링크의 중복 디스패치 방지용 단명 dedup. 2초 안의 같은 링크는 한 번만 처리된다.
    /// key = URL 해시(토큰 원문 보관 금지), value = 수신 시각.
    /// </summary>
    private readonly Dictionary<string, DateTime> _recentLinks = new(StringComparer.Ordinal);
    private static readonly TimeSpan RecentLinkTtl = TimeSpan.FromSeconds(2);

    /// <summary>중복 판정에 쓰는 시계. 테스트 구성에서는 시계를 고정해 TTL 경계를 재현한다.</summary>
    internal Func<DateTime> Clock { get; init; } = () => DateTime.UtcNow;

    public DeepLinkManager(IServiceProvider services, AuthLogger log)
    {
        _services = services;
        _log = log;
    }

    public void Handle(Uri uri)
    {
        if (!string.Equals(uri.Scheme, SchemeName, StringComparison.OrdinalIgnoreCase))
        {
            // Allowlist the scheme.
            _log.Warn("Deep link 거부 — 허용되지 않은 scheme: {Scheme}", uri.Scheme);
            return;
        }

        // Query/Fragment may carry a one-time login/link code (or a route secret), so only
        // scheme+host go to the default log. Query/fragment are emitted ONLY in verbose mode, and
        // then with every code/token value redacted a second time (defense in depth — even verbose
        // must never print a live token).
        _log.Info("Deep link received: {Scheme}://{Host} (query/fragment redacted)", uri.Scheme, uri.Host);
        // Verbose output passes through both the general secret redactor and the code redactor.
        // The default log line above only ever shows scheme and host.
        if (Environment.GetEnvironmentVariable("LANRERA_LOG_VERBOSE") == "1")
        {
            _log.Info("[verbose #2266] Deep link raw: query={Query} fragment={Fragment}",
                RedactOneTimeCode(WorkflowRunTrace.RedactSecretsInText(uri.Query)),
                RedactOneTimeCode(WorkflowRunTrace.RedactSecretsInText(uri.Fragment)));
        }

        // The duplicate check runs before any host branch, so a repeated link can't start a second
        // code exchange or a second invite prompt. The receipt log above it is still written for
        // repeats.
        if (IsRecentDuplicate(uri))
        {
            _log.Info("중복 딥링크 무시(2초 안 같은 링크): {Scheme}://{Host}", uri.Scheme, uri.Host);
            return;
        }

        var host = uri.Host?.ToLowerInvariant();

        // 이 인스턴스에 진행 중인 흐름이 없는 결과 링크가 넘겨지면 여기서는 처리하지 않는다.
        if (ResultFlightKind(host) is { } guardedKind
            && !_services.GetRequiredService<AuthManager>().Flights.IsActive(guardedKind)
            && Lanrera.Windows.Bootstrap.DeepLinkListener.HandOffUnclaimedLink(uri.OriginalString))
        {
            return;
        }

        // The window is raised only after the scheme, duplicate and hand-off checks. Rejected or
        // handed-off links never steal focus.
        AppWindow.BringToFront();

        if (host == "login-error")
        {
            // 결과 링크는 AuthManager 흐름 플래그로 검문한다. 이 앱이 시작한 로그인이 든
            // 상태에서만 처리한다.
            var auth = _services.GetRequiredService<AuthManager>();
            // A missing reason becomes "unknown"; it is logged through the filter but published as
            // is.
            var reason = ParseFragment(uri).GetValueOrDefault("reason") ?? "unknown";
            if (!auth.Flights.IsActive(OAuthFlights.Kind.Login))
            {
                _log.Warn("login-error 무시 — 이 앱이 시작한 로그인이 없다 (reason={Reason})", ReasonForLog(reason));
                return;
            }
            _log.Warn("Login failed (reason={Reason})", ReasonForLog(reason));
            // The flight ends before the failure is published, so any later login result link for
            // this attempt is ignored by the flight check.
            auth.Flights.End(OAuthFlights.Kind.Login); // 플로우 종료 — 연이은/옛 결과 링크 차단
            try { auth.ClearPendingLoginProvider(); } catch (Exception ex) { _log.Warn("ClearPendingLoginProvider failed on login-error: {Error}", ex.Message); }
            PublishLoginFailed(reason);
            return;
        }

        if (host == "login-complete")
        {
            // 일회 코드만 받고, 세션은 교환으로만 얻는다.
            var auth = _services.GetRequiredService<AuthManager>();
            var code = ParseFragment(uri).GetValueOrDefault("code");
            // An empty code is rejected before the flight check, so an old-style or truncated link
            // never touches the flight state.
            if (string.IsNullOrEmpty(code))
            {
                // 일회 코드 없는 링크는 옛 꼴이다. 채워진 세션은 더 이상 URL 로 받지 않는다.
                _log.Warn("login-complete 무시 — 일회 코드 없음(옛 꼴 링크 · 잘린 링크)");
                return;
            }
            // 카운트만, code 값은 보간하지 않는다(코드도 토큰 아닌 일회성 값이지만 원문 로그 금지).
            if (!auth.Flights.IsActive(OAuthFlights.Kind.Login))
            {
                // Only the code length is logged, never its value.
                _log.Warn("login-complete 무시 — 이 앱이 시작한 로그인이 없다(남이 보낸 링크 · 앱을 다시 켠 뒤) codeLen={Len}", code.Length);
                return;
            }
            // The exchange runs on the thread pool and isn't awaited. CompleteLoginAsync catches
            // its own exceptions, so nothing escapes unobserved.
            _ = Task.Run(() => CompleteLoginAsync(auth, code));
            return;
        }

        if (host == "account-link-error")
        {
            // 이 앱이 시작한 연결일 때만 처리한다.
            var auth = _services.GetRequiredService<AuthManager>();
            var errFrag = ParseFragment(uri);
            // An account-link-error without a reason defaults to "email_mismatch", not "unknown"
            // as on the login path.
            var reason = errFrag.GetValueOrDefault("reason") ?? "email_mismatch";
            var targetEmail = errFrag.GetValueOrDefault("target_email");
            var actualEmail = errFrag.GetValueOrDefault("actual_email");
            if (!auth.Flights.IsActive(OAuthFlights.Kind.Link))
            {
                _log.Warn("account-link-error 무시 — 이 앱이 시작한 연결이 없다 (reason={Reason})", ReasonForLog(reason));
                return;
            }
            _log.Warn("Account link error (reason={Reason}, target={Target}, actual={Actual})",
                ReasonForLog(reason), LogPrivacy.MaskEmails(targetEmail), LogPrivacy.MaskEmails(actualEmail));
            auth.Flights.End(OAuthFlights.Kind.Link);
            auth.ClearPendingLinkProvider();
            PublishLinkFailed(reason, targetEmail ?? "", actualEmail ?? "");
            return;
        }

        if (host == "account-linked")
        {
            // 일회 코드만 받고, 이메일·provider 는 교환 결과에서 읽는다.
            var auth = _services.GetRequiredService<AuthManager>();
            var code = ParseFragment(uri).GetValueOrDefault("code");
            if (string.IsNullOrEmpty(code))
            {
                _log.Warn("account-linked 무시 — 일회 코드 없음(옛 꼴 링크 · 잘린 링크)");
                return;
            }
            // 카운트만, code 값 미보간 — 이메일/값 로깅 금지.
            if (!auth.Flights.IsActive(OAuthFlights.Kind.Link))
            {
                _log.Warn("account-linked 무시 — 이 앱이 시작한 연결이 없다(남이 보낸 링크 · 앱을 다시 켠 뒤) codeLen={Len}", code.Length);
                return;
            }
            // The pending provider is read here, before the background task starts, because
            // ContinueAccountLinkAsync clears it. The task sees the value from dispatch time.
            var pendingLink = auth.PendingLinkProvider;
            _ = Task.Run(() => FinishAccountLinkAsync(auth, code, pendingLink));
            return;
        }

        if (host == "org-invite")
        {
            // The invite token comes from the query string, unlike result links, which read the
            // fragment.
            var token = HttpUtility.ParseQueryString(uri.Query)["token"];
            if (string.IsNullOrEmpty(token))
            {
                _log.Warn("org-invite deep link without token — ignored");
                return;
            }
            _log.Info("org-invite deep link received (token len={Len})", token.Length);

            // If not logged in yet, hold the invite code and accept once login
            // completes.
            var tokenMgr = _services.GetRequiredService<SessionTokenManager>();
            if (string.IsNullOrEmpty(tokenMgr.CurrentToken))
            {
                // Only one invite is held. A second invite before login replaces the first.
                _pendingInviteToken = token;
                // `??=` keeps a single LoginCompleted subscription however many invites arrive
                // while logged out.
                _loginSub ??= _services.GetRequiredService<EventBus>()
                    .On<LoginCompleted>()
                    .Subscribe(_ => ConsumePendingOrgInvite());
                _log.Info("org-invite held until login");
                return;
            }

            AcceptOrgInvite(token);
            return;
        }

        _log.Warn("Unknown deep link: host={Host}", host ?? "(null)");
    }

    /// <summary>
    /// Notifies the feature gate and publishes <see cref="EmailLinkFailed"/>.
    /// </summary>
    private void PublishLinkFailed(string reason, string targetEmail, string actualEmail)
    {
        FeaturePermissionGate.Shared.OnLinkFailed(ReasonForLog(reason));
        try
        {
            _services.GetService<EventBus>()?.Publish(new EmailLinkFailed(reason, targetEmail, actualEmail));
        }
        catch (Exception ex)
        {
            _log.Warn("EmailLinkFailed publish failed: {Error}", ex.GetType().Name);
        }
    }

    // 로그인 실패를 EventBus 로 방송한다.
    private void PublishLoginFailed(string reason)
    {
        try
        {
            _services.GetService<EventBus>()?.Publish(new LoginFailed(reason));
        }
        catch (Exception ex)
        {
            _log.Warn("LoginFailed publish failed: {Error}", ex.Message);
        }
    }

    /// <summary>
    /// 결과 링크(host) → 검문할 흐름 칸. null = 검문 대상 아님(org-invite 등).
    /// </summary>
    private static OAuthFlights.Kind? ResultFlightKind(string? host) => host switch
    {
        "login-complete" or "login-error" => OAuthFlights.Kind.Login,
        "account-linked" or "account-link-error" => OAuthFlights.Kind.Link,
        _ => null,
    };

    /// <summary>
    /// 일회 코드를 교환하고, 결과에 따라 세션 토큰을 올리거나 실패를 알린다.
    /// </summary>
    private async Task CompleteLoginAsync(AuthManager auth, string code)
    {
        LoginExchangeResult res;
        try
        {
            res = await auth.Flights.ExchangeLoginCodeAsync(code);
        }
        catch (Exception ex)
        {
            _log.Warn(ex, "로그인 교환 중 예외 — 실패로 알린다 kind={Kind}", ex.GetType().Name);
            // An exchange exception becomes Transient with a null status, which the default branch
            // below reports as "offline".
            res = new LoginExchangeResult(OAuthFinishOutcome.Transient, null, null);
        }

        switch (res.Outcome)
        {
            case OAuthFinishOutcome.Ok:
                // 교환으로 확보한 세션 토큰을 실제 세션으로 올린다.
                try { await _services.GetRequiredService<SessionTokenManager>().AcceptLoginTokenAsync(res.SessionToken); }
                catch (Exception ex) { _log.Warn(ex, "교환한 세션 토큰 받기 실패 kind={Kind}", ex.GetType().Name); }
                break;
            case OAuthFinishOutcome.NoFlight:
            case OAuthFinishOutcome.Busy:
                // NoFlight and Busy publish nothing, so a stale or concurrent link never shows a
                // failure for a login the user didn't see fail.
                break; // 멱등 무시 — 받지도 않은 로그인을 실패로 비추지 않는다
            case OAuthFinishOutcome.Rejected:
                try { auth.ClearPendingLoginProvider(); } catch (Exception ex) { _log.Warn("ClearPendingLoginProvider failed on exchange rejection: {Error}", ex.Message); }
                PublishLoginFailed("invalid_state");
                break;
            default:
                // A null or 0 status means no HTTP response was received, so the result is
                // "offline". Any real status code gives "server_error".
                PublishLoginFailed(res.Status is null or 0 ? "offline" : "server_error");
                break;
        }
    }

    /// <summary>
    /// 계정 붙이기 결과를 확인한다. provider 는 확인 결과에서 읽는다.
    /// </summary>
    private async Task FinishAccountLinkAsync(AuthManager auth, string code, string? pendingLink)
    {
        LinkFinishResult res;
        try
        {
            res = await auth.Flights.FinishLinkAsync(code);
        }
        catch (Exception ex)
        {
            // 런타임 사유(타입명만) — 연결 결과를 실패로 알린다
            _log.Warn(ex, "연결 마무리 중 예외 — 실패로 알린다 kind={Kind}", ex.GetType().Name);
            res = new LinkFinishResult(OAuthFinishOutcome.Transient, null, null, null, false);
        }

        switch (res.Outcome)
        {
            case OAuthFinishOutcome.Ok:
                // On Ok the exchange result is expected to carry an email, which `!` assumes. A
                // local failure after this point is only logged, because the server side is
                // already linked.
                try { await ContinueAccountLinkAsync(auth, res.Email!, AppProviderName(res.Provider), res.SharedWithOther, pendingLink); }
                catch (Exception ex) { _log.Warn(ex, "연결 로컬 마무리 실패(서버는 붙였다 — 다음 동기화가 계정 목록을 맞춘다) kind={Kind}", ex.GetType().Name); }
                break;
            case OAuthFinishOutcome.NoFlight:
            case OAuthFinishOutcome.Busy:
                break;
            case OAuthFinishOutcome.SessionExpired:
                // 세션이 사라졌을 때 링크가 왔으면 그 사실을 알려 준다(조용히 사라지지 않게).
                auth.ClearPendingLinkProvider();
                PublishLinkFailed("session_expired", "", "");
                break;
            case OAuthFinishOutcome.Rejected:
                auth.ClearPendingLinkProvider();
                PublishLinkFailed("invalid_state", "", "");
                break;
            default:
                PublishLinkFailed("server_error", "", "");
                break;
        }
    }

    /// <summary>로그에 남는 URL 조각에서 일회 코드 값을 지운다(기존 code 마스킹 확장).</summary>
    internal static string RedactOneTimeCode(string? text)
        => Regex.Replace(text ?? string.Empty, @"(?<=(?:^|[#?&])code=)[^&]*", "***");

    /// <summary>
    /// 로그 사유 항목의 anti-spoofing. 토큰 없는 링크는 임의 텍스트로 항목을 오염시킬 수 있어
    /// 허용 철자만 통과시킨다.
    /// </summary>
    internal static string ReasonForLog(string? reason)
        => reason is { Length: > 0 and <= 40 } && Regex.IsMatch(reason, @"^[a-z0-9_]+$") ? reason : "invalid";

    /// <summary>
    /// 서버가 표준화해 내려주는 provider("microsoft" = outlook 경로 · "google" = gmail
    /// 경로)를 앱이 갖고 있는 식별자로 맞춘다. 알 수 없는 값은 비워서 기존 폴백(보류
    /// 제공자 · 이메일 꼴 감지)이 처리하게 한다.
    /// </summary>
    private static string? AppProviderName(string? serverProvider) => serverProvider?.ToLowerInvariant() switch
    {
        "microsoft" or "outlook" => "outlook",
        "google" => "google",
        _ => null,
    };

    /// <summary>
    /// 링크가 검증을 통과한 뒤의 연결 마무리 — provider 확정·절단 주소 복구·재연동 마킹 정리·
    /// 연결 완료 처리까지.
    /// </summary>
    private async Task ContinueAccountLinkAsync(
        AuthManager auth, string email, string? serverProvider, bool sharedWithOther, string? pendingLink)
    {
        // The provider is resolved while the pending value is still passed in. The clear on the
        // next line only affects later links.
        var provider = ResolveLinkedProvider(pendingLink, serverProvider, email);
        auth.ClearPendingLinkProvider();

        // 절단 이메일 복구 — 복구되면 완전한 주소로 연동을 계속한다
        if (!email.Contains('@'))
        {
            var truncated = email;
            if (IsMicrosoftProvider(provider))
            {
                _log.Warn("[#2266] account-linked email malformed (no '@'): '{Email}' len={Len} — Graph 복구 시도 (provider={Provider})",
                        truncated, truncated.Length, provider);
                var recovered = await RecoverLinkEmailViaGraphAsync(truncated);
                if (string.IsNullOrEmpty(recovered))
                {
                    _log.Warn("[#2266] Graph 자동 유도 실패 — 사용자 확인으로 폴백: '{Email}'", truncated);
                    recovered = PromptForLinkEmail(truncated);
                    if (string.IsNullOrEmpty(recovered))
                    {
                        _log.Warn("[#2266] 사용자 확인 취소/실패 — 연동 중단: '{Email}'", truncated);
                        ShowUserNotice(Loc("wf.deeplink.linkEmailInvalidTitle"),
                            Loc("wf.deeplink.linkEmailInvalidMessage"), true);
                        return;
                    }
                    _log.Info("[#2266] 사용자 입력으로 실주소 확정: '{Truncated}' → {Email}", truncated, recovered);
                }
                _log.Info("[#2266] 절단 이메일 복구 성공: '{Truncated}' → {Email} — 연동 계속",
                        truncated, recovered);
                // 재연동 경로면 절단 주소 키의 마킹을 걷는다.
                if (AccountReauthRegistry.Shared.IsMarked(truncated))
                    AccountReauthRegistry.Shared.Clear(truncated);
                // 복구된 주소로 연동을 끝낸다.
                await CompleteAccountLinkAsync(recovered, provider, sharedWithOther);
                return;
            }

            _log.Warn("[#2266] account-linked email malformed (no '@'): '{Email}' len={Len} — link aborted (복구 수단 없음, provider={Provider})",
                    truncated, truncated.Length, provider ?? "(unresolved)");
            ShowUserNotice(Loc("wf.deeplink.linkEmailInvalidTitle"),
                Loc("wf.deeplink.linkEmailInvalidMessage"), true);
            return;
        }

        if (provider == null)
        {
            _log.Warn("account-linked: unsupported domain & no provider hint ({Email}) — link aborted", email);
            PublishLinkFailed("unsupported_domain", email, email);
            try
            {
                _services.GetService<EventBus>()?.Publish(new UnsupportedEmailDomain(email));
            }
            catch (Exception ex)
            {
                _log.Warn("UnsupportedEmailDomain publish failed: {Error}", ex.GetType().Name);
            }
            return;
        }

        await CompleteAccountLinkAsync(email, provider, sharedWithOther);
    }

    /// <summary>
    /// 계정 연결 성공(이메일 확정) 뒤의 공통 처리 — 재인증 마킹 정리·공유 계정 경고·로컬 등록·
    /// 사용자 목록 재동기화·이벤트·기능 게이트. 복구된 주소로도 이 경로를 그대로 탄다.
    /// </summary>
    private async Task CompleteAccountLinkAsync(string email, string provider, bool sharedWithOther)
    {
        _log.Info("Account linked: {Email} ({Provider})", email, provider);
        // 이 계정의 토큰 경로는 정상 — 이전 재인증 마킹을 걷는다.
        // 비밀번호 인증 계정은 OAuth 로 복구되지 않으므로 마킹을 유지한다.
        var isCustom = AccountReauthRegistry.Shared.IsMarked(email) &&
            MailProviderPolicy.UsesPasswordAuth(await StoredProviderAsync(email));
        if (isCustom)
        {
            _log.Warn("account-linked: custom(비밀번호 인증) 계정이라 재인증 마킹을 유지한다 — 앱 비밀번호는 OAuth 로 복구되지 않는다 {Email}", email);
        }
        else if (AccountReauthRegistry.Shared.IsMarked(email))
        {
            AccountReauthRegistry.Shared.Clear(email);
            try
            {
                // 재인증 직후 토큰을 선제 갱신한다.
                var tokenMgr = _services.GetService<AccessTokenManager>();
                if (tokenMgr != null)
                    await tokenMgr.RefreshAllAsync();
            }
            catch (Exception ex) { _log.Warn("재연동 후 토큰 프라이밍 실패(다음 요청이 서버에서 받아온다): {Err}", ex.Message); }
        }

        var email_svc = _services.GetRequiredService<LinkedEmailManager>();
        var userMgr = _services.GetRequiredService<UserManager>();
        var bus = _services.GetRequiredService<EventBus>();

        // The owner key may stay null when the lookup throws. The warning gate still decides with
        // a null owner, and the log reports owner_known=false.
        if (sharedWithOther)
        {
            // 경고는 Lanrera 계정당 1회다.
            var gate = SharedAccountWarningGate.Shared;
            string? ownerKey = null;
            try
            {
                ownerKey = userMgr.CurrentPrimaryEmail;
            }
            catch (Exception ex)
            {
                // reason 코드 + 타입명만
                _log.Warn("Shared account warning — 주 계정 키 조회 실패(경고는 하고 기록은 하지 않는다) reason=owner_unknown error={Kind}", ex.GetType().Name);
            }

            if (gate.ShouldWarn(email, ownerKey))
            {
                bus.Publish(new SharedAccountLinked(email, provider));
                var recorded = gate.MarkWarned(email, ownerKey);
                _log.Warn(
                    "Linked account is shared with another Lanrera user: {Email} — warning shown (once per Lanrera account) provider={Provider} recorded={Recorded} owner_known={OwnerKnown}",
                    email, provider, recorded, !string.IsNullOrWhiteSpace(ownerKey));
            }
            else
            {
                _log.Info(
                    "Linked account is shared with another Lanrera user: {Email} — warning skipped reason=already_warned provider={Provider}",
                    email, provider);
            }
        }

        var isNewAccount = false;
        try
        {
            // If the local upsert throws, isNewAccount stays false, so MailboxLoginExplained is
            // skipped while EmailLinkCompleted is still published.
            isNewAccount = await email_svc.EnsureLinkedAsync(email, provider);
        }
        catch (Exception ex)
        {
            _log.Warn(ex, "Local upsert of linked account failed: {Email} ({Provider}) {Err}", email, provider, ex.Message);
        }

        try
        {
            // Re-fetch from the server so any sibling accounts the user linked elsewhere
            // appear without waiting for the user to press Refresh.
            await userMgr.FetchFromServerAsync();
        }
        catch (Exception ex)
        {
            _log.Warn(ex, "Linked accounts server re-sync failed: {Email} ({Provider}) {Err}", email, provider, ex.Message);
        }

        if (isNewAccount)
            bus.Publish(new MailboxLoginExplained(email, LoginAllowed: !sharedWithOther));

        bus.Publish(new EmailLinkCompleted(email, isNewAccount));

        // 재연동이 완료됐으니 기능 게이트에 알린다
        await FeaturePermissionGate.Shared.OnAccountLinkedAsync(email);
    }

    /// <summary>계정의 저장된 provider.</summary>
    private async Task<string?> StoredProviderAsync(string email)
    {
        try
        {
            var userRepo = _services.GetService<IUserRepository>();
            if (userRepo is null) return null;
            return (await userRepo.GetAsync(email))?.Provider;
        }
        catch (Exception ex)
        {
            _log.Warn("저장된 provider 조회 실패(마킹 해제는 종전 경로) {Email}: {Err}", email, ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Microsoft 계정은 Graph 로 실주소를 유도한다. 유도하지 못하면 null.
    /// </summary>
    private async Task<string?> RecoverLinkEmailViaGraphAsync(string truncatedEmail)
    {
        var tokenMgr = _services.GetService<AccessTokenManager>();
        if (tokenMgr == null)
        {
            _log.Warn("[#2266] AccessTokenManager 미등록 — Graph 복구 불가");
            return null;
        }
        try
        {
            return await tokenMgr.ResolveGraphPrimaryAddressAsync(truncatedEmail);
        }
        catch (Exception ex)
        {
            _log.Warn("[#2266] Graph 복구 중 예외: {Err}", ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Graph 자동 유도가 실패했을 때 사용자에게 실제 메일 주소를 한 번 묻는다.
    /// 입력은 <c>truncated@</c> 접두가 유지돼야만 받아들인다 — 엉뚱한 계정 바인딩 방지
    /// (<see cref="MatchesTruncatedKey"/>). 비대화/실패 시 null → 호출부가 연동 중단.
    /// </summary>
    private string? PromptForLinkEmail(string truncated)
    {
        // The key is trimmed and lowercased, and the prompt is prefilled with key + "@" so the
        // user only types the domain.
        var key = truncated.Trim().ToLowerInvariant();
        try
        {
            var entered = UserPrompt.AskText(
                Loc("wf.deeplink.linkEmailPromptTitle"),
                Loc("wf.deeplink.linkEmailPromptMessage", key), key + "@",
                v => MatchesTruncatedKey(v, key),
                Loc("wf.deeplink.linkEmailPromptInvalid", key),
                Loc("common.confirm"), Loc("common.cancel"));
            if (string.IsNullOrWhiteSpace(entered)) return null;
            var candidate = entered.Trim();
            // The input is validated again after the dialog returns, so the result doesn't depend
            // on the dialog honouring the validator.
            return MatchesTruncatedKey(candidate, key) ? candidate : null;
        }
        catch (Exception ex)
        {
            _log.Warn("[#2266] 주소 확인 다이얼로그 실패: {Err}", ex.Message);
            return null;
        }
    }

    /// <summary>
    /// 입력 검증 — truncated 키로 식별되는 주소인지 대소문자 무시 exact 접두 비교.
    /// 다른 주소 접두·부분 일치·키 없는 '@domain'·이중 '@'는 거부한다.
    /// </summary>
    private static bool MatchesTruncatedKey(string? candidate, string truncatedKey)
    {
        var value = (candidate ?? string.Empty).Trim();
        var at = value.IndexOf('@');
        if (at <= 0 || at == value.Length - 1) return false;          // 키 없음('@x') 또는 도메인 없음('x@')
        if (value.IndexOf('@', at + 1) >= 0) return false;            // 이중 '@'
        return string.Equals(value[..at], truncatedKey, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>로컬라이즈 헬퍼 — LocalizationManager가 없거나 실패하면 키 원문.</summary>
    private string Loc(string key, params object[] args)
    {
        try
        {
            // A missing or throwing localization service yields the key itself, so notices always
            // have some text.
            return _services.GetService<LocalizationManager>()?.L(key, args) ?? key;
        }
        catch
        {
            return key;
        }
    }

    private static bool IsMicrosoftProvider(string? provider)
        => provider != null &&
           (provider.Equals("outlook", StringComparison.OrdinalIgnoreCase) ||
            provider.Equals("microsoft", StringComparison.OrdinalIgnoreCase));

    /// <summary>로그인 직후 보류해 둔 조직 초대 코드로 수락을 시도한다(최초 1회).</summary>
    private void ConsumePendingOrgInvite()
    {
        // The token is taken and cleared, and the subscription disposed, before accepting. A later
        // LoginCompleted then finds nothing and can't start a second accept.
        var token = _pendingInviteToken;
        _pendingInviteToken = null;
        _loginSub?.Dispose();
        _loginSub = null;
        if (!string.IsNullOrEmpty(token))
            AcceptOrgInvite(token);
    }

    /// <summary>
    /// 초대 코드(owluapp://org-invite?token=X)로 수락 흐름을 띄우고 결과를 알린다.
    /// </summary>
    private void AcceptOrgInvite(string token)
    {
        var org = _services.GetRequiredService<OrgApiClient>();
        var bus = _services.GetRequiredService<EventBus>();
        _ = Task.Run(async () =>
        {
            try
            {
                var result = await OrgInvitePrompt.RunAsync(
                    new OrgInviteCalls(
                        t => org.PreviewInviteAsync(t),
                        t => org.SendInviteCodeAsync(t),
                        (t, c) => org.AcceptInviteByTokenAsync(t, c),
                        async (t, c) =>
                        {
                            // The decline event is published only after the decline call returns,
                            // and not when it throws.
                            var resp = await org.DeclineInviteByTokenAsync(t, c).ConfigureAwait(false);
                            bus.Publish(new OrgInviteDeclined());
                            return resp;
                        }),
                    token);

                // A null result means the user cancelled or declined. No notice is shown in that
                // case.
                if (result is null)
                {
                    _log.Info("org-invite not accepted — cancelled or declined by user");
                    return;
                }

                _log.Info("org-invite accepted: org={OrgId}", result.OrgId);
                bus.Publish(new OrgInviteAccepted(result.OrgId));
                ShowUserNotice(Loc("wf.org.inviteAcceptedTitle"),
                    Loc("wf.org.inviteAcceptedMessage"), isError: false);
            }
            catch (OrgApiException ex)
            {
                _log.Warn("org-invite accept failed: {Status} {Detail}", ex.StatusCode, ex.Detail);
                ShowUserNotice(Loc("wf.org.inviteFailedTitle"), OrgInvitePrompt.ErrorText(ex), isError: true);
            }
            catch (Exception ex)
            {
                _log.Warn("org-invite accept error: {Err}", ex.Message);
                ShowUserNotice(Loc("wf.org.inviteFailedTitle"), Loc("wf.org.errorGeneric"), isError: true);
            }
        });
    }

    private string Loc(string key)
    {
        try
        {
            return _services.GetService<LocalizationManager>()?.L(key) ?? key;
        }
        catch
        {
            return key;
        }
    }

    /// <summary>
    /// Notification failures are swallowed so a UI error can't break deep-link handling.
    /// </summary>
    private static void ShowUserNotice(string title, string message, bool isError)
    {
        try
        {
            UserPrompt.Notify(title, message, InsightLocalizer.L("common.ok"));
        }
        catch
        {
            // 딥링크 처리를 UI 알림이 추가로 막지 않는다.
        }
    }

    /// <summary>
    /// provider 결정 — 사용자가 선택해 보류해 둔 값이 있으면 그것을 우선하고, 서버 표준값은
    /// 폴백으로만 쓴다. 둘 다 없으면 이메일 도메인으로 감지한다.
    /// </summary>
    private string? ResolveLinkedProvider(string? pendingProvider, string? serverProvider, string email)
    {
        // A provider the user picked always wins over the server value, and a mismatch is only
        // logged. The result is lowercased, like the server fallback.
        if (!string.IsNullOrEmpty(pendingProvider))
        {
            if (!string.IsNullOrEmpty(serverProvider) &&
                !string.Equals(serverProvider, pendingProvider, StringComparison.OrdinalIgnoreCase))
                _log.Warn("account-linked provider mismatch — server={Server}, user-selected={Pending} (user wins)", serverProvider, pendingProvider);
            return pendingProvider.ToLowerInvariant();
        }
        if (!string.IsNullOrEmpty(serverProvider))
            return serverProvider.ToLowerInvariant();
        // The email domain is used only when neither a pending nor a server provider is present. A
        // null here makes ContinueAccountLinkAsync abort as unsupported_domain.
        return DetectProviderFromDomain(email);
    }

    // 도메인 기반 보정(보류 제공자 없이 링크됐을 때)은 공용 규칙으로 위임한다.
    private static string? DetectProviderFromDomain(string email)
        => MailProviderPolicy.DetectProviderFromDomain(email);

    /// <summary>
    /// 같은 URL 재수신 판정(TTL 2초). key = URL UTF-8 SHA256 상위 16바이트(원문 저장 금지).
    /// 만료 항목은 이 기회에 정리한다.
    /// </summary>
    internal bool IsRecentDuplicate(Uri uri)
    {
        // The key is the first 16 bytes of the SHA-256 of the absolute URI, as 32 hex characters,
        // so the raw link with its code or token is never kept in memory. Two links differing only
        // in the fragment hash differently.
        var key = Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(uri.AbsoluteUri)), 0, 16);
        // The clock is read once, outside the lock, so pruning and the stored timestamp use the
        // same instant.
        var now = Clock();
        lock (_recentLinks)
        {
            // 만료 정리도 이 기회에 — 여러 스레드가 들어오므로 lock 안에서만 다룬다
            foreach (var k in new List<string>(_recentLinks.Keys))
                if (now - _recentLinks[k] >= RecentLinkTtl) _recentLinks.Remove(k);
            if (_recentLinks.ContainsKey(key)) return true;
            // Only a first receipt is stored. A duplicate returns before this line and doesn't
            // refresh the time, so the window always runs from the first arrival. For example,
            // links at 0 s, 1.5 s and 2.5 s give handled, ignored, handled.
            _recentLinks[key] = now;
            return false;
        }
    }

    private static Dictionary<string, string> ParseFragment(Uri uri)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var frag = uri.Fragment;
        if (string.IsNullOrEmpty(frag)) return result;
        // The leading '#' is stripped. Each pair splits at its first '=' only, so values may
        // contain '='. Pairs without '=' are dropped, keys ignore case, and a later duplicate key
        // overwrites an earlier one.
        if (frag.StartsWith("#")) frag = frag[1..];
        foreach (var pair in frag.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var kv = pair.Split('=', 2);
            if (kv.Length == 2)
                result[kv[0]] = Uri.UnescapeDataString(kv[1]);
        }
        return result;
    }
}
