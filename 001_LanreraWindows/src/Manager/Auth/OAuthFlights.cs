using System.Net.Http;
using System.Text.Json;
using Lanrera.Windows.Bootstrap;
using Lanrera.Windows.Logger;
using Lanrera.Windows.Manager.Networking;

namespace Lanrera.Windows.Manager.Auth;

/// <summary>
/// OAuth 로그인·연결의 실행 중 플로우를 종류별로 하나씩만 추적한다.
/// 마무리 진입을 원자적으로 붙잡아 같은 플로우를 한 번만 처리하게 한다.
/// <para>
/// 보안 경계: 인증자(Verifier)는 서버 POST 본문에만 실린다.
/// 로그는 코드·인증자를 남기지 않는다.
/// </para>
/// <para>
/// 스레드 경계: 이 타입은 스레드 안전하다.
/// </para>
/// </summary>
public sealed class OAuthFlights
{
    /// <summary>플로우 종류.</summary>
    public enum Kind
    {
        Login,
        Link
    }

    /// <summary>로그인 플로우.</summary>
    private OAuthFlight? _login;

    /// <summary>연결(추가) 플로우.</summary>
    private OAuthFlight? _link;

    /// <summary>
    /// 테스트 주입용 시계. 운영에서는 항상 <see cref="DateTime.UtcNow"/>다.
    /// 테스트가 15분 TTL을 지나치는 데 실제로 15분을 기다리지 않도록 시각을 바꿀 수 있게 한 이음새.
    /// </summary>
    internal Func<DateTime> Clock { get; init; } = () => DateTime.UtcNow;

    private readonly ApiClient _api;
    private readonly AuthLogger _log;

    /// <summary>
    /// 계정 전환 직후의 경합 방어 — 회전이 진행 중이면 링크 마무리를 보류한다
    /// (<see cref="SessionTokenManager.WaitForPendingRotationAsync"/>). null이면 대기 생략.
    /// </summary>
    private readonly SessionTokenManager? _session;
    private readonly object _lock = new();

    public OAuthFlights(ApiClient api, AuthLogger log, SessionTokenManager? session)
    {
        _api = api;
        _log = log;
        _session = session;
    }

    /// <summary>
    /// 새 플로우를 시작한다 — 진행 중이던 같은 종류는 폐기된다(코드 1회용이므로 옛것은 못 쓴다).
    /// 딥링크 스킴도 여기서 잡는다.
    /// </summary>
    public OAuthFlight Begin(Kind kind)
    {
        var flight = OAuthFlight.Create(Clock());
        lock (_lock)
        {
            // Overwrites any flow of the same kind, so an older flow still finishing will later
            // find a different instance in Settle and drop its result.
            Slot(kind) = flight;
        }
        // Claimed on every Begin, even when a flow already held the scheme; release happens only
        // once both slots are empty.
        DeepLinkListener.ClaimSchemeForFlow();
        return flight;
    }

    /// <summary>
    /// 두 플로우가 모두 끝났으면 스킴을 놓는다(<see cref="DeepLinkListener.ReleaseSchemeAfterFlow"/>).
    /// </summary>
    private void ReleaseSchemeIfIdle()
    {
        bool idle;
        lock (_lock)
        {
            // Read under the lock but released outside it, so a Begin racing in between can claim
            // the scheme right after this check.
            idle = _login == null && _link == null;
        }
        if (idle)
            DeepLinkListener.ReleaseSchemeAfterFlow();
    }

    /// <summary>
    /// 플로우 종료 표시. <paramref name="only"/>가 주어지면 그 인스턴스일 때만 지운다 —
    /// 끝나가는 예전 플로우가 방금 시작된 새 플로우(15분 안에 다시 로그인)를 지우지 않게 한다.
    /// null이면 <paramref name="kind"/> 슬롯을 무조건 지운다.
    /// </summary>
    public void End(Kind kind, OAuthFlight? only = null)
    {
        lock (_lock)
        {
            ref var slot = ref Slot(kind);
            // With only given, a stale End from an earlier flow does nothing if a new one has
            // taken the slot.
            if (only == null || ReferenceEquals(slot, only))
                slot = null;
        }
        ReleaseSchemeIfIdle();
    }

    /// <summary>
    /// <paramref name="kind"/> 플로우가 진행 중이면 true — 15분이 지난 것은 비운다.
    /// 만료로 비우는 경로도 스킴 해제를 시도한다.
    /// </summary>
    public bool IsActive(Kind kind)
    {
        lock (_lock)
        {
            ref var slot = ref Slot(kind);
            if (slot == null)
                return false;
            // The bound is inclusive: exactly 15 minutes is still active, while TryClaim clears
            // only when strictly over.
            if (Clock() - slot.StartedUtc <= Ttl)
                return true;
            slot = null;
        }
        // Reached only after clearing an expired slot, so the scheme can be released by a plain
        // status check.
        ReleaseSchemeIfIdle();
        return false;
    }

    /// <summary>
    /// 로그인 코드 교환(<c>POST /auth/login/exchange</c>). Verifier는 이 플로우의 것으로 채운다.
    /// 이벤트는 내보내지 않는다(호출자가 응답에 토큰을 싣고 감쌀 수 있도록).
    /// 진행 중인 플로우가 없거나 이미 마무리 중이면 네트워크를 타지 않고
    /// <see cref="OAuthFinishOutcome.NoFlight"/> 또는 <see cref="OAuthFinishOutcome.Busy"/>를 돌려준다.
    /// </summary>
    public async Task<LoginExchangeResult> ExchangeLoginCodeAsync(string code, CancellationToken ct = default)
    {
        var (flight, early) = TryClaim(Kind.Login);
        if (flight == null)
            return new LoginExchangeResult(early, null, null);

        var (status, body, error) = await PostAsync("/auth/login/exchange", new { code, verifier = flight.Verifier }, ct);
        var outcome = OutcomeFor(status, allowSessionExpired: false);
        string? sessionToken = null;
        if (outcome == OAuthFinishOutcome.Ok)
        {
            // An Ok status alone is not success: a 2xx body without a non-empty session_token is
            // downgraded to Rejected below, so callers only ever see Ok together with a token.
            sessionToken = TryReadString(body, "session_token");
            // 2xx인데 토큰이 없으면 계약 위반 — 빈 토큰으로 로그인 처리하면 곧 401 잠금으로 이어진다.
            if (string.IsNullOrEmpty(sessionToken))
                outcome = OAuthFinishOutcome.Rejected;
        }
        Settle(Kind.Login, flight, outcome);
        if (outcome == OAuthFinishOutcome.Ok)
            _log.Info("[OAuthFlow] 로그인 교환 성공 status={Status}", status);
        else
            _log.Warn("[OAuthFlow] 로그인 교환 실패 outcome={Outcome} status={Status} error={Error}",
                outcome, status, error ?? "-");
        return new LoginExchangeResult(outcome, status, sessionToken);
    }

    /// <summary>
    /// 연결 마무리(<c>POST /email/link/finish</c>).
    /// 회전(전환)이 진행 중이면 끝날 때까지 기다렸다가 보낸다.
    /// 성공 시 이메일·제공자·공유 여부가 채워진다.
    /// </summary>
    public async Task<LinkFinishResult> FinishLinkAsync(string code, CancellationToken ct = default)
    {
        var (flight, early) = TryClaim(Kind.Link);
        if (flight == null)
            return new LinkFinishResult(early, null, null, null, false);

        // 계정 전환 직후 — 회전이 끝난 뒤 새 계정 토큰으로 보낸다.
        if (_session != null)
        {
            // A failed wait is logged and ignored, so the link finish is still sent rather than
            // abandoned.
            try { await _session.WaitForPendingRotationAsync(); }
            catch (Exception ex) { _log.Warn("[OAuthFlow] 세션 회전 대기 실패 — 그대로 보낸다 kind={Kind}", ex.GetType().Name); }
        }

        var (status, body, error) = await PostAsync("/email/link/finish", new { code, verifier = flight.Verifier }, ct);
        var outcome = OutcomeFor(status, allowSessionExpired: true);
        string? email = null, provider = null;
        var shared = false;
        if (outcome == OAuthFinishOutcome.Ok)
        {
            email = TryReadString(body, "email");
            provider = TryReadString(body, "provider");
            shared = TryReadBool(body, "shared_with_other");
            // Provider and shared may be missing on success; only a missing email turns Ok into
            // Rejected, which is why email is not null when logged below.
            if (string.IsNullOrEmpty(email))           // 계약 위반 — 2xx인데 email 누락
                outcome = OAuthFinishOutcome.Rejected;
        }
        Settle(Kind.Link, flight, outcome);
        if (outcome == OAuthFinishOutcome.Ok)
        {
            _log.Info("[OAuthFlow] 연결 마무리 성공 provider={Provider} shared={Shared} hasAt={HasAt}",
                provider ?? "-", shared, email!.Contains('@'));
        }
        else
        {
            _log.Warn("[OAuthFlow] 연결 마무리 실패 outcome={Outcome} status={Status} error={Error}",
                outcome, status, error ?? "-");
        }
        return new LinkFinishResult(outcome, status, email, provider, shared);
    }

    /// <summary>
    /// 마무리 진입을 원자적으로 붙잡는다(그 사이 <c>await</c>가 없다). 만료 판정도
    /// 같은 자리에서 한다(여기 <c>await</c>를 넣지 말 것).
    /// 이미 마무리 중이면 Busy로 막고,
    /// 플로우가 없거나 만료되면 NoFlight로 돌려보낸다.
    /// </summary>
    private (OAuthFlight? Flight, OAuthFinishOutcome EarlyOutcome) TryClaim(Kind kind)
    {
        lock (_lock)
        {
            ref var slot = ref Slot(kind);
            // Expiry is judged here and not only in IsActive, so a flow started 16 minutes ago is
            // cleared and reported as NoFlight without touching the network.
            if (slot != null && Clock() - slot.StartedUtc > Ttl)
                slot = null;
            if (slot == null)
            {
                _log.Warn("[OAuthFlow] 마무리 건너뜀 reason=no_flight kind={Kind}", KindName(kind));
                return (null, OAuthFinishOutcome.NoFlight);
            }
            if (slot.Finishing)
            {
                _log.Info("[OAuthFlow] 마무리 건너뜀 reason=busy kind={Kind}", KindName(kind));
                return (null, OAuthFinishOutcome.Busy);
            }

            // Finishing is set under the same lock that checked it, so a second callback arriving
            // during the POST gets Busy instead of sending the single-use code twice.
            slot.Finishing = true;
            return (slot, OAuthFinishOutcome.Ok);
        }
    }

    /// <summary>
    /// 마무리 시도 결과를 기록한다. <paramref name="flight"/>가 아직 그 슬롯의 플로우인 경우에만 적용 —
    /// 느린 POST 도중 새 플로우가 같은 슬롯에 들어섰다면, 예전 플로우의 뒤늦은 결과가
    /// 새 플로우를 건드리지 않도록 한다. Transient면 재시도 가능하게 복원하고,
    /// 그 밖의 결과에는 슬롯을 비운다.
    /// </summary>
    private void Settle(Kind kind, OAuthFlight flight, OAuthFinishOutcome outcome)
    {
        lock (_lock)
        {
            ref var slot = ref Slot(kind);
            // A different instance in the slot means Begin replaced this flow during the POST; the
            // late result must leave the new flow alone.
            if (!ReferenceEquals(slot, flight))
                return;
            // Transient keeps the flow and clears Finishing so the same verifier can be retried;
            // every other outcome ends the flow for good.
            if (outcome == OAuthFinishOutcome.Transient)
                flight.Finishing = false;
            else
                slot = null;
        }
        // 재시도 여부와 무관하게, 슬롯이 비었으면 잡고 있던 스킴을 놓는다.
        ReleaseSchemeIfIdle();
    }

    /// <summary>
    /// Returns a reference to the field itself, so assigning through it clears or replaces the real
    /// slot; callers use it only inside the lock.
    /// </summary>
    private ref OAuthFlight? Slot(Kind kind) => ref kind == Kind.Login ? ref _login : ref _link;

    /// <summary>
    /// HTTP 상태를 마무리 결과로 해석(/auth/login/exchange · /email/link/finish 공용).
    /// 2xx=Ok, 401=세션 만료(<paramref name="allowSessionExpired"/>일 때만 — 아니면 Rejected),
    /// 408/429·5xx·응답 없음(status 0)·그 밖의 4xx 미만=일시적(Transient, 재시도 가능),
    /// 그 외 4xx=영구(Rejected, 재시도해도 소용없는 계약/검증 실패).
    /// </summary>
    internal static OAuthFinishOutcome OutcomeFor(int status, bool allowSessionExpired) => status switch
    {
        // 응답이 없는 실패(network/timeout/abort=status 0)를 영구 실패 그룹에 넣으면 재시도 가능한 연결을 죽인다.
        < 200 => OAuthFinishOutcome.Transient,
        >= 200 and < 300 => OAuthFinishOutcome.Ok,
        < 400 => OAuthFinishOutcome.Transient,
        401 when allowSessionExpired => OAuthFinishOutcome.SessionExpired,
        408 or 429 => OAuthFinishOutcome.Transient,
        >= 500 => OAuthFinishOutcome.Transient,
        _ => OAuthFinishOutcome.Rejected
    };

    /// <summary>
    /// JSON 본문을 POST하고 <c>(StatusCode, Body, ErrorType)</c>을 돌려준다. 응답이 없는 실패(HttpRequestException/
    /// Task|OperationCanceledException)는 status 0 + errorType으로 — 호출자가 타임아웃/네트워크 원인을 로그로 좁히는 데 쓴다.
    /// </summary>
    private async Task<(int StatusCode, string? Body, string? ErrorType)> PostAsync(string path, object body, CancellationToken ct)
    {
        try
        {
            using var http = _api.CreateClient();
            using var content = ApiClient.JsonBody(body);
            using var response = await http.PostAsync(path, content, ct);
            // The body is read for every status, not just 2xx, but callers parse it only when the
            // outcome is Ok.
            var responseBody = await response.Content.ReadAsStringAsync(ct);
            return ((int)response.StatusCode, responseBody, null);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException)
        {
            // Cancellation from ct is also mapped to status 0 and so treated as Transient rather
            // than rethrown.
            return (0, null, ex.GetType().Name);
        }
    }

    private string? TryReadString(string? json, string name)
    {
        if (string.IsNullOrWhiteSpace(json))
            return null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            // A non-object root, missing field or non-string value all give null rather than
            // throwing.
            return doc.RootElement.ValueKind == JsonValueKind.Object &&
                   doc.RootElement.TryGetProperty(name, out var value) &&
                   value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : null;
        }
        catch (JsonException ex)
        {
            // 본문 값(토큰)은 남기지 않으므로 kind만 남긴다.
            _log.Debug("[OAuthFlow] 응답 해석 실패 field={Field} kind={Kind}", name, ex.GetType().Name);
            return null;
        }
    }

    private bool TryReadBool(string? json, string name)
    {
        if (string.IsNullOrWhiteSpace(json))
            return false;
        try
        {
            using var doc = JsonDocument.Parse(json);
            return doc.RootElement.ValueKind == JsonValueKind.Object &&
                   doc.RootElement.TryGetProperty(name, out var value) &&
                   value.ValueKind == JsonValueKind.True;
        }
        catch (JsonException ex)
        {
            // 본문 값(토큰)은 남기지 않으므로 kind만 남긴다.
            _log.Debug("[OAuthFlow] 응답 해석 실패 field={Field} kind={Kind}", name, ex.GetType().Name);
            return false;
        }
    }

    private static string KindName(Kind kind) => kind == Kind.Login ? "login" : "link";

    /// <summary>
    /// 플로우 수명. 15분을 넘긴 플로우는 <see cref="IsActive"/>와 마무리 진입에서 비운다.
    /// </summary>
    internal static TimeSpan Ttl = TimeSpan.FromMinutes(15);
}

/// <summary>
/// <see cref="OAuthFlights.ExchangeLoginCodeAsync"/>의 결과 — 성공 상태만 세션 토큰을 싣는다.
/// </summary>
public sealed record LoginExchangeResult(
    OAuthFinishOutcome Outcome,
    int? Status,
    string? SessionToken);

/// <summary>
/// <see cref="OAuthFlights.FinishLinkAsync"/>의 결과 — 성공 시 이메일·제공자·공유 여부를 포함한다.
/// </summary>
public sealed record LinkFinishResult(
    OAuthFinishOutcome Outcome,
    int? Status,
    string? Email,
    string? Provider,
    bool SharedWithOther);
