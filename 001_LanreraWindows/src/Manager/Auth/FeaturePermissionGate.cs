/*
 * Tracks whether each account's calendar or files permission is missing, and runs the one flow
 * that asks the user for it and restarts account linking in the browser. RequestAsync resolves the
 * provider and keeps a single open Attempt under _lock. It shows the prompt on the UI thread, then
 * starts the link. Later requests for the same account and feature merge their callbacks into that
 * Attempt. OnAccountLinkedAsync or OnLinkFailed closes the Attempt, either running its retries on
 * the UI thread or declining its callers. The session's 403 record in _forbidden overrides the
 * token-based state that StateOf reports.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Lanrera.Windows.ViewModels;
using Serilog;

namespace Lanrera.Windows.Manager.Auth;

/// <summary>
/// 사용자가 지금 멈춘 기능의 권한을 묻는 단일 입구. 설정 창을 띄우지 않는다 —
/// 안내 모달 → 브라우저 → 끝.
/// </summary>
public sealed class FeaturePermissionGate
{
    /// <summary>
    /// Process-wide instance. The constructor is private, so this is the only place the class is
    /// created, and the registry subscription in it happens once.
    /// </summary>
    public static readonly FeaturePermissionGate Shared = new FeaturePermissionGate();

    /// <summary>열린 시도가 이 시간을 넘기면 지난 것으로 본다.</summary>
    internal static readonly TimeSpan AttemptLifetime = TimeSpan.FromMinutes(10);

    private readonly object _lock = new object();
    /// <summary>
    /// Holds keys such as "user@host|calendar" built by KeyOf from a normalized account. Ordinal
    /// comparison is enough because Normalize has already lowercased the account.
    /// </summary>
    private readonly HashSet<string> _forbidden = new HashSet<string>(StringComparer.Ordinal);
    /// <summary>
    /// The single open permission attempt, or null. It is read and replaced only inside lock
    /// (_lock).
    /// </summary>
    private Attempt? _attempt;

    /// <summary>안내 모달을 띄우는 쪽. 비어 있으면 <c>FeaturePermissionPrompt.Ask</c>.</summary>
    public Func<FeaturePermissionRequest, bool>? Presenter { get; set; }

    /// <summary>
    /// Hooks for substitution. When one is null, the matching Default method or PermissionGate
    /// member is used instead.
    /// </summary>
    internal Func<string, AccountFeature, FeaturePermissionState>? StateLookup { get; set; }

    internal Func<string, Task<string>>? ProviderResolver { get; set; }

    internal Func<string, AccountFeature, bool, Task<LoginStartResult>>? LinkStarter { get; set; }

    internal Func<Task>? TokenRefresher { get; set; }

    /// <summary>
    /// Clock used only for attempt expiry, so expiry can be driven without waiting ten minutes.
    /// </summary>
    internal Func<DateTimeOffset> Now { get; set; } = () => DateTimeOffset.UtcNow;

    private FeaturePermissionGate()
    {
        // Only a registry-wide change, signalled by a null email, affects this gate; see
        // OnRegistryChanged.
        AccountReauthRegistry.Shared.Changed += OnRegistryChanged;
    }

    /// <summary>
    /// Any feature other than Calendar maps to "files". The same string is used in keys, logs, the
    /// granted-feature lookup and the link request.
    /// </summary>
    public static string WireName(AccountFeature feature)
        => feature == AccountFeature.Calendar ? "calendar" : "files";

    private static string Normalize(string account)
        => (account ?? string.Empty).Trim().ToLowerInvariant();

    private static string KeyOf(string account, AccountFeature feature)
        => account + "|" + WireName(feature);

    public FeaturePermissionState StateOf(string account, AccountFeature feature)
    {
        var key = Normalize(account);
        if (key.Length == 0)
            return FeaturePermissionState.Unknown;

        lock (_lock)
        {
            // A recorded 403 wins over the token's granted list: a feature the token lists but the
            // server refused reads as Missing until ClearForbidden or a relink removes it.
            if (_forbidden.Contains(KeyOf(key, feature)))
                return FeaturePermissionState.Missing;
        }

        // Without a hook, DefaultState answers Unknown when no token manager or granted list is
        // available.
        var lookup = StateLookup ?? DefaultState;
        return lookup(key, feature);
    }

    /// <summary>403 을 받은 기능을 이 세션에서 권한 없음으로 기록한다.</summary>
    public void NoteForbidden(string account, AccountFeature feature, string source)
    {
        var key = Normalize(account);
        if (key.Length == 0)
            return;

        bool added;
        lock (_lock)
        {
            // HashSet.Add returns false for a duplicate, so repeated 403s for the same feature are
            // logged only once.
            added = _forbidden.Add(KeyOf(key, feature));
        }
        if (added)
            Log.Warning(
                "[Permission] 403 — 권한 없음으로 본다 feature={Feature} source={Source} account={Account}",
                WireName(feature), source, LogPrivacy.MaskEmails(key));
    }

    public void ClearForbidden(string account, AccountFeature feature)
    {
        var key = Normalize(account);
        if (key.Length == 0)
            return;

        lock (_lock)
        {
            _forbidden.Remove(KeyOf(key, feature));
        }
    }

    /// <summary>
    /// 권한을 묻고, 동의하면 다시 연결을 시작한다. 같은 계정·기능의 두 번째 요청은
    /// 진행 중인 시도에 합쳐진다.
    /// </summary>
    public async Task RequestAsync(
        string account, AccountFeature feature, string source,
        Func<Task>? retry = null,
        Action? onDeclined = null)
    {
        // Every early exit below calls Decline, so the caller's onDeclined still runs on the UI
        // thread even when the user was never asked.
        var key = Normalize(account);
        if (key.Length == 0)
        {
            Log.Debug("[Permission] 묻지 않음 reason=no_account feature={Feature} source={Source}", WireName(feature), source);
            Decline(onDeclined);
            return;
        }

        string provider;
        try
        {
            // A failing provider lookup is treated like a refusal instead of being thrown to the
            // caller.
            var resolve = ProviderResolver ?? PermissionGate.ResolveProviderAsync;
            provider = await resolve(key).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Log.Warning(
                "[Permission] 묻지 않음 reason=provider_lookup_failed feature={Feature} source={Source} error={Error}",
                WireName(feature), source, ex.GetType().Name);
            Decline(onDeclined);
            return;
        }

        // Only Microsoft or Google accounts that don't use password auth go on to the prompt;
        // every other provider is declined without asking.
        var microsoft = provider == "outlook" || provider == "microsoft";
        var google = provider == "google" || provider == "gmail";
        if (MailProviderPolicy.UsesPasswordAuth(provider) || !(microsoft || google))
        {
            Log.Information(
                "[Permission] 묻지 않음 reason=not_oauth feature={Feature} source={Source} provider={Provider}",
                WireName(feature), source, provider);
            Decline(onDeclined);
            return;
        }

        Attempt? attempt = null;
        Attempt? replaced = null;
        // Decides under one lock whether to merge, replace or refuse. An unexpired attempt for the
        // same account and feature absorbs the callbacks, and the method returns without asking
        // again. An unexpired attempt for another key that is still Asking blocks this request.
        // One that has finished asking is replaced. An expired one is simply overwritten.
        lock (_lock)
        {
            var current = _attempt;
            if (current is not null && !IsExpired(current))
            {
                if (current.Account == key && current.Feature == feature)
                {
                    current.Add(retry, onDeclined);
                    Log.Debug("[Permission] 진행 중인 시도에 합침 feature={Feature} source={Source}", WireName(feature), source);
                    return;
                }
                // 묻기를 마친(브라우저 대기 중인) 시도만 새 시도로 바꾼다.
                if (!current.Asking)
                    replaced = current;
            }
            if (_attempt is null || !_attempt.Asking || IsExpired(_attempt))
            {
                attempt = new Attempt(key, feature, source, Now());
                attempt.Add(retry, onDeclined);
                _attempt = attempt;
            }
        }

        // Reached only when another key's attempt is still showing its prompt.
        if (attempt is null)
        {
            Log.Information(
                "[Permission] 묻지 않음 reason=other_prompt_open feature={Feature} source={Source}",
                WireName(feature), source);
            Decline(onDeclined);
            return;
        }

        // Callers of the replaced attempt are declined outside the lock; Decline posts each one to
        // the UI thread.
        replaced?.DeclineAll("replaced");

        Log.Information(
            "[Permission] 권한 필요 feature={Feature} provider={Provider} source={Source} account={Account}",
            WireName(feature), provider, source, LogPrivacy.MaskEmails(key));

        // The step returned here goes into the request shown by the prompt and is logged if the
        // user postpones.
        var step = PermissionGate.Shared.RegisterDenial(KeyOf(key, feature));
        var request = new FeaturePermissionRequest(key, feature, microsoft, step);

        bool consent;
        try
        {
            // The prompt runs on the UI thread. An exception from it counts as no consent.
            consent = await AskOnUiAsync(request).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Log.Warning("[Permission] 안내 표시 실패 — 거절로 본다 feature={Feature} error={Error}",
                WireName(feature), ex.GetType().Name);
            consent = false;
        }
        if (!consent)
        {
            Log.Information(
                "[Permission] 사용자가 미룸 feature={Feature} source={Source} step={Step}",
                WireName(feature), source, step);
            // If the attempt was cleared meanwhile, FinishAttempt returns null and nothing is
            // declined here.
            FinishAttempt(attempt)?.DeclineAll("later");
            return;
        }

        lock (_lock)
        {
            // From here the attempt counts as waiting on the browser, which lets a request for a
            // different key replace it.
            attempt.Asking = false;
        }

        LoginStartResult result;
        try
        {
            var start = LinkStarter ?? DefaultLinkStart;
            result = await start(key, feature, microsoft).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Log.Warning("[Permission] 다시 연결 시작 예외 feature={Feature} error={Error}",
                WireName(feature), ex.GetType().Name);
            result = new LoginStartResult(false, LoginUrlFailure.BrowserOpenFailed, null, null, ex);
        }
        // On a successful start the attempt stays open. OnAccountLinkedAsync or OnLinkFailed
        // closes it later, or it lapses after AttemptLifetime.
        if (result.Started)
            return;

        Log.Warning("[Permission] 다시 연결 시작 실패 feature={Feature} status={Status}", WireName(feature), result.Status);
        FeaturePermissionPrompt.InformStartFailed(result);
        FinishAttempt(attempt)?.DeclineAll("start_failed");
    }

    /// <summary>
    /// 계정이 다시 연결된 뒤 부른다. 토큰을 갱신하고, 권한을 받았으면 기다리던 재시도를 UI 스레드에서 돌린다.
    /// </summary>
    public async Task OnAccountLinkedAsync(string email)
    {
        var key = Normalize(email);
        if (key.Length == 0)
            return;

        Attempt? attempt = null;
        lock (_lock)
        {
            // A relink clears every recorded 403 for this account across all features, so StateOf
            // falls back to the token's granted list.
            foreach (AccountFeature f in Enum.GetValues<AccountFeature>())
                _forbidden.Remove(KeyOf(key, f));
            // 이 계정이 닫던 시도만 떼어낸다. 다른 계정의 시도가 동의 확인 중일 수 있으니
            // 건드리지 않고, 그 시도가 스스로 닫히는 길(OnLinkFailed)도 막지 않는다.
            var current = _attempt;
            if (current is not null && current.Account == key)
            {
                attempt = current;
                _attempt = null;
            }
        }

        try
        {
            // The refresh comes before any state check so that the granted lists read below can
            // include the new consent. A failure is logged and the flow continues with whatever
            // state is available.
            var refresh = TokenRefresher ?? DefaultRefresh;
            await refresh().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Log.Warning("[Permission] 다시 연결 뒤 토큰 갱신 실패 hasAttempt={HasAttempt} error={Error}",
                attempt is not null, ex.GetType().Name);
        }

        // Resets PermissionGate for each feature that now reads Granted, whether or not an attempt
        // was waiting on it.
        foreach (AccountFeature f in Enum.GetValues<AccountFeature>())
            PermissionGateResetIfGranted(key, f);

        if (attempt is null)
            return;

        // An expired attempt is dropped with neither retries nor declines.
        if (IsExpired(attempt))
        {
            Log.Information("[Permission] 지난 시도를 버림 feature={Feature} source={Source}",
                WireName(attempt.Feature), attempt.Source);
            return;
        }

        var state = StateOf(key, attempt.Feature);
        Log.Information(
            "[Permission] 다시 연결 결과 feature={Feature} source={Source} granted={Granted}",
            WireName(attempt.Feature), attempt.Source, state != FeaturePermissionState.Missing);

        // Unknown counts as granted here; only Missing declines the waiting callers.
        if (state == FeaturePermissionState.Missing)
        {
            attempt.DeclineAll("not_granted");
            return;
        }

        PermissionGate.Shared.Reset(KeyOf(key, attempt.Feature));
        // Retries run one after another, each awaited on the UI thread. A throwing retry is logged
        // and the next one still runs.
        foreach (var retry in attempt.Retries)
            await RunOnUiAsync(retry, attempt).ConfigureAwait(false);
    }

    public void OnLinkFailed(string reason)
    {
        Attempt? attempt;
        lock (_lock)
        {
            // Clears whatever attempt is open, for any account. The given reason is only logged,
            // and callers are declined with "link_failed".
            attempt = _attempt;
            _attempt = null;
        }
        if (attempt is null)
            return;

        Log.Information("[Permission] 다시 연결 실패 feature={Feature} source={Source} reason={Reason}",
            WireName(attempt.Feature), attempt.Source, reason);
        attempt.DeclineAll("link_failed");
    }

    private void PermissionGateResetIfGranted(string key, AccountFeature feature)
    {
        var lookup = StateLookup ?? DefaultState;
        if (lookup(key, feature) == FeaturePermissionState.Granted)
            PermissionGate.Shared.Reset(KeyOf(key, feature));
    }

    /// <summary>
    /// Strict comparison. An attempt started at T is still valid at exactly T + 10 minutes and
    /// expired just after.
    /// </summary>
    private bool IsExpired(Attempt attempt)
        => Now() - attempt.StartedAt > AttemptLifetime;

    private Attempt? FinishAttempt(Attempt attempt)
    {
        lock (_lock)
        {
            // The reference check stops a finished attempt from closing a newer attempt that
            // replaced it, and makes a second finish return null.
            if (!ReferenceEquals(_attempt, attempt))
                return null;
            _attempt = null;
            return attempt;
        }
    }

    private Task<bool> AskOnUiAsync(FeaturePermissionRequest request)
    {
        // RunContinuationsAsynchronously keeps the awaiting RequestAsync code from running inline
        // on the UI thread inside this callback.
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        UiThread.RunOrPost(() =>
        {
            try
            {
                var present = Presenter ?? FeaturePermissionPrompt.Ask;
                tcs.TrySetResult(present(request));
            }
            catch (Exception ex)
            {
                tcs.TrySetException(ex);
            }
        });
        return tcs.Task;
    }

    private static Task RunOnUiAsync(Func<Task> retry, Attempt attempt)
    {
        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // The finally completes the task even when the retry throws, so OnAccountLinkedAsync moves
        // on to the next retry.
        UiThread.RunOrPost(async () =>
        {
            try
            {
                await retry();
            }
            catch (Exception ex)
            {
                Log.Warning("[Permission] 다시 시도 실패 feature={Feature} source={Source} error={Error}",
                    WireName(attempt.Feature), attempt.Source, ex.GetType().Name);
            }
            finally
            {
                tcs.TrySetResult();
            }
        });
        return tcs.Task;
    }

    private static void Decline(Action? onDeclined)
    {
        if (onDeclined is null)
            return;

        // Exceptions from the callback are logged and swallowed so they don't reach the UI
        // dispatcher.
        UiThread.RunOrPost(() =>
        {
            try
            {
                onDeclined();
            }
            catch (Exception ex)
            {
                Log.Warning("[Permission] 거절 처리 실패 error={Error}", ex.GetType().Name);
            }
        });
    }

    private static FeaturePermissionState DefaultState(string key, AccountFeature feature)
    {
        // A missing service and a missing granted list both give Unknown. Otherwise membership of
        // the wire name decides between Granted and Missing.
        var granted = ServiceOrNull<AccessTokenManager>()?.GrantedFeatures(key);
        if (granted is null)
            return FeaturePermissionState.Unknown;
        return granted.Contains(WireName(feature))
            ? FeaturePermissionState.Granted
            : FeaturePermissionState.Missing;
    }

    private static async Task<LoginStartResult> DefaultLinkStart(string key, AccountFeature feature, bool microsoft)
    {
        var auth = ServiceOrNull<AuthManager>();
        if (auth is null)
        {
            Log.Warning("[Permission] 다시 연결 무동작 reason=auth_unresolved feature={Feature}", WireName(feature));
            // An unresolved AuthManager is reported as BrowserOpenFailed, so RequestAsync shows
            // the start-failure notice and declines.
            return new LoginStartResult(false, LoginUrlFailure.BrowserOpenFailed, null, null, null);
        }

        var provider = microsoft ? AuthManager.Provider.Microsoft : AuthManager.Provider.Google;
        return await auth.StartLoginDetailedAsync(provider, true, key, default, WireName(feature)).ConfigureAwait(false);
    }

    /// <summary>
    /// Without a token manager this completes at once.
    /// </summary>
    private static Task DefaultRefresh()
        => ServiceOrNull<AccessTokenManager>()?.RefreshAllAsync() ?? Task.CompletedTask;

    /// <summary>
    /// Any failure resolving a service yields null. Callers then get Unknown, a failed start or a
    /// skipped refresh.
    /// </summary>
    private static T? ServiceOrNull<T>() where T : class
    {
        try
        {
            var provider = AppServices.Provider;
            return provider is null ? null : provider.GetService<T>();
        }
        catch (Exception ex)
        {
            Log.Debug("[Permission] 서비스 조회 실패 — 모름으로 service={Service} error={Error}",
                typeof(T).Name, ex.GetType().Name);
            return null;
        }
    }

    private void OnRegistryChanged(string? email, bool marked)
    {
        // 전체 초기화(email 없음)일 때만 세션 기록을 비운다.
        if (email is not null)
            return;

        // Dropping the attempt here does not run its decline callbacks.
        lock (_lock)
        {
            _forbidden.Clear();
            _attempt = null;
        }
    }

    /// <summary>
    /// Shared persists between tests, so this restores the set, the attempt, every hook and the
    /// clock to their defaults.
    /// </summary>
    internal void ResetForTests()
    {
        lock (_lock)
        {
            _forbidden.Clear();
            _attempt = null;
        }
        Presenter = null;
        StateLookup = null;
        ProviderResolver = null;
        LinkStarter = null;
        TokenRefresher = null;
        Now = () => DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// One open prompt plus the callbacks of every request merged into it. Add is only called under
    /// the gate's _lock.
    /// </summary>
    private sealed class Attempt
    {
        private readonly List<Action> _declines = new List<Action>();

        public Attempt(string account, AccountFeature feature, string source, DateTimeOffset startedAt)
        {
            Account = account;
            Feature = feature;
            Source = source;
            StartedAt = startedAt;
        }

        /// <summary>안내 모달에 답을 기다리는 중이면 true.</summary>
        public bool Asking { get; set; } = true;

        /// <summary>
        /// Run only when OnAccountLinkedAsync finds the feature not Missing after a relink.
        /// </summary>
        public List<Func<Task>> Retries { get; } = new List<Func<Task>>();

        public string Account { get; }

        public AccountFeature Feature { get; }

        public string Source { get; }

        public DateTimeOffset StartedAt { get; }

        public void Add(Func<Task>? retry, Action? onDeclined)
        {
            if (retry is not null)
                Retries.Add(retry);
            if (onDeclined is not null)
                _declines.Add(onDeclined);
        }

        public void DeclineAll(string reason)
        {
            if (_declines.Count > 0)
                Log.Debug("[Permission] 거절로 끝냄 reason={Reason} count={Count} feature={Feature}",
                    reason, _declines.Count, WireName(Feature));
            // Each decline is posted separately, so one throwing callback does not stop the
            // others.
            foreach (var decline in _declines)
                Decline(decline);
        }
    }
}
