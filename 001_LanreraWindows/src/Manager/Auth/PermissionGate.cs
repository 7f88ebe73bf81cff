using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Lanrera.Windows.Core;
using Lanrera.Windows.Utilities;
using Lanrera.Windows.ViewModels;

namespace Lanrera.Windows.Manager.Auth
{
    /// <summary>
    /// 앱 전역 권한 게이트 — 사용자 조작에 반응해 같은 재인증 창이 반복해서 뜨는 도배를 차단한다.
    /// <list type="bullet">
    /// <item>1차(<b>안내</b>): 계정별 첫 거부 → 권한 안내 알럿(확인).</item>
    /// <item>2차(<b>동의 요구</b>): 같은 계정의 다음 거부 → 동의 모달("재연결"/"나중에").
    ///   OAuth 계정의 <b>"재연결"</b> = 배너 OAuth 재연결과 동일한 경로(<see cref="ReauthBannerManager.Reconnect"/>),
    ///   비밀번호 계정은 설정 화면으로 이동한다.</item>
    /// <item>해제: 표식 해제 통지(<see cref="AccountReauthRegistry.Changed"/>)가 해당 계정의 에스컬레이션을 리셋한다.</item>
    /// </list>
    /// 알럿은 한 번에 하나만 표시한다 — 표시 중 들어온 다른 계정은 대기열(<see cref="_pendingAccounts"/>)에 넣고
    /// 현재 표시가 끝나면 순서대로 처리한다. 같은 계정의 중복 요청은 표시 중에는 무시된다.
    /// </summary>
    public sealed class PermissionGate
    {
        /// <summary>싱글톤 — 마킹 통지(<see cref="AccountReauthRegistry.Changed"/>)에 구독해 에스컬레이션을 리셋한다.</summary>
        public static readonly PermissionGate Shared = new PermissionGate();

        /// <summary>
        /// 2차 동의 모달 프레젠터(테스트·UI 프로브용). <c>null</c>이면 실제 동의 모달(<see cref="PresentConsentAlert"/>).
        /// </summary>
        public Action<string>? ConsentPresenter { get; set; }

        /// <summary>
        /// 1차 안내 알럿 프레젠터(테스트·UI 프로브용). <c>null</c>이면 실제 알림(<see cref="PresentNoticeAlert"/>) —
        /// 테스트에서 덮어써 알림창 없이 단계 판정만 검증.
        /// </summary>
        public Action<string>? NoticePresenter { get; set; }

        /// <summary>
        /// 표식 변경 통지. <paramref name="email"/>이 <c>null</c>이면 전량 리셋, 해제 통지면 해당 계정만 리셋하고
        /// 마킹 통지면 단계를 유지한다.
        /// </summary>
        internal void OnRegistryChanged(string? email, bool marked)
        {
            // Normalize the email here so it matches the trimmed, lower-cased keys that
            // RegisterDenial stores in _deniedOnce.
            string? target = email is null ? null : Normalize(email);
            int removed;
            int remaining;

            // Take the counts under the lock but log after it, so logger calls never run while
            // other threads wait on _lock.
            lock (_lock)
            {
                // A null email means the registry was cleared as a whole, so every account drops
                // back to the first-denial notice.
                if (target is null)
                {
                    removed = _deniedOnce.Count;
                    _deniedOnce.Clear();
                    remaining = 0;
                }
                else
                {
                    // 해제 통지이고 이 계정이 목록에 있으면 해당 계정만 리셋 — 다른 계정 에스컬레이션 보존.
                    removed = (!marked && _deniedOnce.Remove(target)) ? 1 : 0;
                    remaining = _deniedOnce.Count;
                }
            }

            try
            {
                if (target is null)
                {
                    AuthLog?.Info("[PermissionGate] 에스컬레이션 전량 리셋(ClearAll) — {Cleared}건 제거", removed);
                }
                else if (marked)
                {
                    AuthLog?.Debug("[PermissionGate] 마킹 통지 — 단계 유지(리셋 안 함): {Account}", target);
                }
                else if (removed > 0)
                {
                    AuthLog?.Info("[PermissionGate] 에스컬레이션 리셋 — {Account} (다른 계정 {Remaining}건 보존)", target, remaining);
                }
                else
                {
                    AuthLog?.Debug("[PermissionGate] 해제 통지 — 해당 계정은 1차 기록 없음(무동작): {Account}", target);
                }
            }
            catch
            {
                // 로깅 실패는 무시
            }
        }

        /// <summary>
        /// 사용자 조작(전송·갱신 버튼 등) 경로용 도배 방지 프리플라이트.
        /// 오프라인이면 판정하지 않는다(<c>false</c>). 마킹된 계정은 OAuth/토큰 리프레시를 재시도하지 않고 escalation 표시,
        /// 비밀번호 계정은 저장된 비밀번호가 없을 때, OAuth 계정은 토큰을 얻지 못했고 표식이 걸린 경우에만 차단(<c>true</c>).
        /// </summary>
        public static async Task<bool> DenyIfUnauthorizedAsync(string account)
        {
            // A null or blank account is never gated. Returning false lets the caller carry on
            // with its normal path.
            var trimmed = (account ?? string.Empty).Trim();
            if (trimmed.Length == 0)
            {
                return false;
            }

            // When offline, a missing token says nothing about permission, so no denial is
            // reported and no step is used up.
            if (!Lanrera.Windows.AppStatus.AppErrorObservability.IsNetworkReachable)
            {
                return false;
            }

            // An already marked account is denied straight away, without starting another OAuth or
            // token refresh that would only fail again.
            if (AccountReauthRegistry.Shared.IsMarked(trimmed))
            {
                Shared.ReportInteractiveDenial(trimmed);
                return true;
            }

            // With no AccessTokenManager registered, nothing can be judged, so the action is
            // allowed.
            var atm = AppServices.Provider?.GetService<AccessTokenManager>();
            if (atm is null)
            {
                return false;
            }

            var provider = await ResolveProviderAsync(trimmed);

            if (MailProviderPolicy.UsesPasswordAuth(provider))
            {
                // custom(IMAP/SMTP·비밀번호): 저장된 비밀번호가 없을 때만 게이트,
                // 정상(비밀번호 보유)은 전송 경로를 막지 않는다.
                var credential = AppServices.Provider?.GetService<CredentialStorage>();
                if (credential is null)
                {
                    return false;
                }

                // Secrets are looked up by the lower-cased address, the same form Normalize
                // produces.
                var stored = credential.GetSecret(trimmed.ToLowerInvariant());
                if (stored is not null)
                {
                    return false;
                }

                Shared.ReportInteractiveDenial(trimmed);
                return true;
            }

            string? token;
            // Microsoft accounts are checked with the Graph token. Every other non-password
            // provider uses the general access token.
            if (IsMicrosoft(provider))
            {
                token = await atm.GetGraphAccessTokenAsync(trimmed);
            }
            else
            {
                token = await atm.GetAccessTokenAsync(trimmed);
            }

            if (token is not null)
            {
                return false; // 토큰 보유 — 정상 계정
            }

            // 토큰 획득 실패 후 표식이 걸렸는지 다시 확인 — 걸린 경우에만 게이트 단계 표시.
            if (!AccountReauthRegistry.Shared.IsMarked(trimmed))
            {
                return false;
            }
            // The mark was set during the failed token attempt, so this counts as an interactive
            // denial.
            Shared.ReportInteractiveDenial(trimmed);
            return true;
        }

        /// <summary>
        /// 사용자 조작에 연동한 거부 보고 — 계정별 1차 안내 → 2차 동의 모달을 띄운다.
        /// 다른 계정의 알럿이 표시 중이면 대기열에 넣고, UI 스레드 밖이면 메인으로 post 한다.
        /// </summary>
        public void ReportInteractiveDenial(string account)
        {
            string key = Normalize(account ?? string.Empty);
            if (key.Length == 0)
            {
                return;
            }

            // Only one alert is shown at a time. A repeat from the account being shown is dropped,
            // and other accounts are queued once each in arrival order.
            lock (_lock)
            {
                if (_isPresenting)
                {
                    if (key != _presentingAccount && !_pendingAccounts.Contains(key))
                    {
                        _pendingAccounts.Add(key);
                    }

                    return;
                }

                // Claim the presenting slot before leaving the lock, so a concurrent caller queues
                // instead of opening a second alert.
                _isPresenting = true;
                _presentingAccount = key;
            }

            // Already on the UI thread, the alert runs inline. Otherwise it is posted, and the
            // slot stays claimed until that posted work finishes.
            if (UiThread.IsOnUiThread)
            {
                PresentAndAdvance(key);
                return;
            }

            UiThread.Post(() => PresentAndAdvance(key));
        }

        /// <summary>
        /// 단계 판정 → 모달 표시(프레젠터 오버라이드 우선) → 표시 상태 해제 후 대기 중인 다음 계정을 처리한다.
        /// 표시 중 예외가 나도 게이트 상태는 항상 해제한다.
        /// </summary>
        private void PresentAndAdvance(string key)
        {
            // RegisterDenial sits inside the try as well, so a failure at any step still reaches
            // the release below.
            try
            {
                switch (RegisterDenial(key))
                {
                    case PermissionEscalationStep.FirstDenial:
                        AppStatus.Sensors.ActionSensor.Log("permission_gate.denied_notice", key,
                            null, "Auth/Reauth");
                        AuthLog?.Info("[PermissionGate] 1차 안내(FirstDenial) — {Account}", key);
                        (NoticePresenter ?? PresentNoticeAlert)(key);
                        break;
                    case PermissionEscalationStep.Escalate:
                        AppStatus.Sensors.ActionSensor.Log("permission_gate.consent_prompt", key,
                            null, "Auth/Reauth");
                        AuthLog?.Info("[PermissionGate] 2차 동의요구(Escalate) — {Account}", key);
                        (ConsentPresenter ?? PresentConsentAlert)(key);
                        break;
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "[PermissionGate] 권한 알럿 표시 실패 — 게이트 상태는 해제한다");
            }

            // Release the slot first and then take the oldest queued account. The call below
            // claims the slot again for that account.
            string? next = null;
            lock (_lock)
            {
                _isPresenting = false;
                _presentingAccount = null;
                if (_pendingAccounts.Count > 0)
                {
                    next = _pendingAccounts[0];
                    _pendingAccounts.RemoveAt(0);
                }
            }

            if (next != null)
            {
                // If presenters return synchronously on the UI thread, draining the queue nests
                // one call per queued account.
                ReportInteractiveDenial(next);
            }
        }

        private Utilities.LocalizationManager? _loc;

        /// <summary>서비스 컨테이너의 LocalizationManager(현재 앱 언어).</summary>
        private Utilities.LocalizationManager Loc
        {
            get
            {
                // ??= only stores a non-null result, so a missing service is looked up again on
                // the next access. L falls back to the raw key while Loc is null.
                return _loc ??= AppServices.Provider?.GetService<Utilities.LocalizationManager>()!;
            }
        }

        private string L(string key) => Loc?.L(key) ?? key;

        private string L(string key, params object[] args) => Loc?.L(key, args) ?? key;

        private Lanrera.Windows.Logger.AuthLogger? _authLog;
        private bool _authLogTried;

        private Lanrera.Windows.Logger.AuthLogger? AuthLog
        {
            get
            {
                // The lookup runs once. After a failed resolve, AuthLog stays null and logging is
                // skipped for the life of the singleton.
                if (_authLogTried)
                {
                    return _authLog;
                }

                _authLogTried = true;
                try
                {
                    _authLog = AppServices.Get<Lanrera.Windows.Logger.AuthLogger>();
                }
                catch
                {
                    // 미등록 — 로그만 생략
                }

                return _authLog;
            }
        }

        /// <summary>
        /// 1차 안내 알럿(계정의 첫 조작 거부 시) — 계정별 1회.
        /// </summary>
        private void PresentNoticeAlert(string account)
        {
            UserPrompt.Inform(L("account.permissionDeniedTitle"), L("account.permissionDeniedMessage", account), L("common.confirm"));
        }

        /// <summary>
        /// 2차 동의 모달(같은 계정의 재거부 시). 비밀번호 계정은 "설정 열기" → 설정 화면,
        /// OAuth 계정은 "재연결" → 배너 OAuth 재연결과 동일한 경로(<see cref="ReauthBannerManager.Reconnect"/>).
        /// "나중에"는 아무것도 하지 않는다(에스컬레이션 유지).
        /// </summary>
        private void PresentConsentAlert(string account)
        {
            // This blocks the UI thread until the provider lookup finishes, because UserPrompt.Ask
            // is synchronous here.
            string provider = ResolveProviderBlocking(account);
            var choices = new PromptChoice[2];
            if (MailProviderPolicy.UsesPasswordAuth(provider))
            {
                choices[0] = new PromptChoice(L("account.permissionConsentOpenSettings"), PromptRole.Prominent);
                choices[1] = new PromptChoice(L("common.later"), PromptRole.Cancel);
                // Index 0 is the Prominent choice, also passed as the default. Any other result,
                // "later" included, leaves the escalation in place.
                if (UserPrompt.Ask(L("account.permissionConsentTitle"), L("account.permissionConsentMessageCustom", account), choices, 0) == 0)
                {
                    AppServices.Provider?.GetService<AppStateViewModel>()?.GoToSettings();
                }
            }
            else
            {
                choices[0] = new PromptChoice(L("account.permissionConsentGo"), PromptRole.Prominent);
                choices[1] = new PromptChoice(L("common.later"), PromptRole.Cancel);
                if (UserPrompt.Ask(L("account.permissionConsentTitle"), L("account.permissionConsentMessage", account), choices, 0) == 0)
                {
                    ReauthBannerManager.Shared.Reconnect(account);
                }
            }
        }

        private readonly object _lock = new object();
        private readonly HashSet<string> _deniedOnce = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private bool _isPresenting;
        private string? _presentingAccount;
        private readonly List<string> _pendingAccounts = new();

        private PermissionGate()
        {
            // The singleton subscribes once and never unsubscribes. Registry notices reset
            // escalation for the whole app lifetime.
            AccountReauthRegistry.Shared.Changed += OnRegistryChanged;
        }

        /// <summary>
        /// Normalize assumes a non-null email. ReportInteractiveDenial passes an empty string in
        /// place of null.
        /// </summary>
        private static string Normalize(string email) => email.Trim().ToLowerInvariant();

        /// <summary>
        /// 거부 기록 — 처음이면 1차(FirstDenial)로 기록하고, 이미 기록된 계정이면 2차(Escalate).
        /// </summary>
        public PermissionEscalationStep RegisterDenial(string account)
        {
            string key = Normalize(account);
            lock (_lock)
            {
                if (_deniedOnce.Contains(key))
                {
                    return PermissionEscalationStep.Escalate;
                }

                _deniedOnce.Add(key);
                return PermissionEscalationStep.FirstDenial;
            }
        }

        /// <summary>
        /// 계정의 거부 기록 초기화(재인증 성공 등으로 거부가 해소된 경우).
        /// </summary>
        public void Reset(string account)
        {
            string key = Normalize(account);
            lock (_lock)
            {
                _deniedOnce.Remove(key);
            }
        }

        private static string ResolveProviderBlocking(string email)
        {
            return AsyncBridge.RunSync(() => ResolveProviderAsync(email));
        }

        /// <summary>공급자 판정 — UserRepository(Provider) 우선, 없으면 이메일 도메인 폴백(outlook 계열 외에는 google).</summary>
        internal static async Task<string> ResolveProviderAsync(string email)
        {
            try
            {
                // A stored Provider takes precedence. It is returned trimmed and lower-cased, so
                // IsMicrosoft and UsesPasswordAuth see a single form.
                if (AppServices.Provider?.GetService<Repositories.IUserRepository>() is { } repo)
                {
                    var user = await repo.GetAsync(email);
                    if (user != null && !string.IsNullOrWhiteSpace(user.Provider))
                    {
                        return user.Provider.Trim().ToLowerInvariant();
                    }
                }
            }
            catch
            {
                // DB 미초기화 — 도메인 폴백
            }

            string trimmed = email.Trim().ToLowerInvariant();
            int at = trimmed.LastIndexOf('@');
            // With no '@' the domain is empty, and the lookup falls through to "google".
            string domain = at >= 0 ? trimmed[(at + 1)..] : "";
            // The match is by substring, so any domain containing "live", "outlook" or "hotmail"
            // maps to outlook. Only msn needs an exact match.
            if (domain.Contains("outlook") || domain.Contains("hotmail") || domain.Contains("live") || domain == "msn.com")
            {
                return "outlook";
            }

            return "google";
        }

        private static bool IsMicrosoft(string provider)
        {
            return string.Equals(provider, "outlook", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(provider, "microsoft", StringComparison.OrdinalIgnoreCase);
        }
    }
}
