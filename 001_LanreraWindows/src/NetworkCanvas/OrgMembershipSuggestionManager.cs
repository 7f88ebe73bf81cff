using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lanrera.Windows.AppStatus;
using Lanrera.Windows.EmailControl;
using Lanrera.Windows.Insights;
using Lanrera.Windows.Manager;
using Lanrera.Windows.Manager.Networking;
using Lanrera.Windows.Utilities;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.Views.NetworkCanvas;
using Lanrera.Windows.Views.Settings;
using Serilog;

namespace Lanrera.Windows.NetworkCanvas;

/// <summary>
/// 서버 AI 스캔 → WebSocket `organization_membership_suggestion` 수신 UI 파이프라인.
///
/// 서버가 원격 조직 멤버십 중 로컬에 없는 것을 감지하고 push 한다.
/// 흐름:
///   1) 서버 → `{"type": "agent_stream", "payload": {"event": "organization_membership_suggestion",
///       "data": {"email", "org_id", "org_name", "match_reason"}}}` 프레임 수신
///   2) payload.data 를 Lanrera.Windows 스키마로 재포장해 큐에 enqueue
///   3) 동일 dedupe 키(email+org) 조합은 한 번만 enqueue
///   4) 활성 제안 1개만 유지하고 나머지는 큐 대기 (Current == null 일 때 다음 제안으로)
///   5) UI 에서 `Accept()` (로컬에 이미 매칭되는 조직이 있으면 멤버 추가, 아니면 조직 생성 + 멤버 추가) →
///      cmd 46 `network_add_member` POST 로 서버의 `/api/network/add_member` 를 호출.
///      `Dismiss()` → 다음 제안으로 이동
///
/// == 상시 구독 ==
/// NetworkCanvas 탭이 열려 있지 않은 동안에도 push 를 놓치지 않도록 `StartAppMonitoring()` 에서 상시 구독을 연다.
///
/// == 무시한 제안을 기억한다 ==
/// 무시한 dedupe 키(email+org)를 AppData JSON 에 계정별로 남기고(200개 상한),
/// enqueue 때 거른다. 밀린 목록은 저장·복원하지 않는다.
/// 로그아웃/계정 삭제 때는 전부 비운다(다른 계정 기록이 새지 않게).
/// </summary>
public sealed partial class OrgMembershipSuggestionManager : ObservableObject
{
    /// <summary>앱 싱글톤 — 상시 구독의 유일한 소유자(설정의 표시 여부와는 분리).</summary>
    public static OrgMembershipSuggestionManager Shared { get; } = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasCurrent), nameof(CurrentPrompt), nameof(CurrentReason), nameof(HasCurrentReason))]
    private OrgMembershipSuggestion? _current;

    public bool HasCurrent => Current != null;

    public string CurrentPrompt
    {
        get
        {
            var c = Current;
            // Current is read once, so a change on another path cannot leave the check and the
            // formatted text disagreeing.
            return c == null ? string.Empty : InsightLocalizer.L("network.membershipPrompt", c.Email, c.OrgName);
        }
    }

    /// <summary>제안이 어떤 기준으로 잡혔는지 한 줄 라벨 — 서버 `match_reason` 을 번역(없으면 null).</summary>
    public string? CurrentReason => Current == null ? null : ReasonLabel(Current.MatchReason);

    /// <summary>근거 라벨이 있는지(XAML 이 빈 줄을 비운다).</summary>
    public bool HasCurrentReason => CurrentReason != null;

    public string AcceptLabel => InsightLocalizer.L("common.add");
    public string IgnoreLabel => InsightLocalizer.L("network.ignore");

    /// <summary>서버 `match_reason` 값 → 표시 라벨(모르는 값은 null = 근거 생략).</summary>
    internal static string? ReasonLabel(string? matchReason) => matchReason switch
    {
        "domain" => InsightLocalizer.L("network.matchedByDomain"),
        "signature" => InsightLocalizer.L("network.matchedBySignature"),
        "parent_group" => InsightLocalizer.L("network.matchedByParentGroup"),
        _ => null,
    };

    /// <summary>설정의 기능 켜짐/꺼짐 — 꺼지면 상시 구독은 유지하고 제안만 받지 않는다.</summary>
    public static bool IsFeatureEnabled
    {
        get
        {
            try
            {
                return SettingsViewModel.OrgMembershipSuggestionsEnabledSetting;
            }
            catch (Exception e)
            {
                Log.Debug("[OrgMembership] 기능 설정 못 읽음 — 켜짐으로 본다 code={Code}", e.GetType().Name);
                // If the setting cannot be read, the feature is treated as enabled, so suggestions
                // keep arriving rather than being silently dropped.
                return true;
            }
        }
    }

    // ── 큐 ──────────────────────────────────────────────────────────────────
    private readonly List<OrgMembershipSuggestion> _pending = [];
    private readonly object _gate = new();

    // ── 무시한 제안 기억 ─────────────────────────────────────────────────────
    // 계정별 dedupe 키 — 서버가 같은 멤버십을 다시 보내도 또 안 띄운다
    private readonly string _path = Path.Combine(AppDataFolder.Root, "network-membership-dismissed.json");
    private Dictionary<string, List<string>> _dismissedByAccount = new(StringComparer.OrdinalIgnoreCase);
    private const int MaxDismissedKeys = 200;

    // ── 전송·세션·도구 배선(Configure 로 주입) ───────────────────────────────
    private WebSocketManager? _ws;          // 이쪽으로 오는 프레임은 이것의 Incoming 스트림으로
    private ApiClient? _api;                // add_member POST
    private Func<string>? _currentAccount;  // dedupe 키의 계정

    // 네트워크 캔버스 도구(로컬 조직 DB) — 기본은 NetworkCanvasViewModel 통로, 테스트에선 지역 갈래로 교체
    private Func<string, Task<string?>>? _findLocalOrgId;
    private Func<string, string, Task<bool>>? _isAlreadyMember;
    private Func<string, string, Task>? _addMember;
    private Func<string, string, Task>? _createOrg;   // 로컬 DB 에 조직 신규 생성 + 멤버 주입(매칭 없을 때)

    private IDisposable? _wsSub;

    /// <summary>
    /// Dismissed keys are loaded when the singleton is built, before any push can be checked
    /// against them.
    /// </summary>
    private OrgMembershipSuggestionManager()
    {
        Load();
    }

    /// <summary>배선 — StartAppMonitoring 이 호출.
    /// WebSocketManager(Incoming 스트림), SessionManager(현재 계정), NetworkCanvasViewModel(로컬 조직 도구) 을
    /// DI 에서 꺼내 쥔다. 이미 꽂아 둔 값은 덮지 않는다(테스트의 지역 갈래 우선).</summary>
    public void ConfigureTransport()
    {
        try
        {
            var provider = AppServices.Provider;
            _ws ??= provider?.GetService(typeof(WebSocketManager)) as WebSocketManager;
            _api ??= provider?.GetService(typeof(ApiClient)) as ApiClient;
            if (provider?.GetService(typeof(SessionManager)) is SessionManager session
                && _currentAccount == null)
            {
                // The lambda reads CurrentUserEmail on every call, so dismissal keys follow
                // account switches instead of keeping the email seen at wiring time.
                _currentAccount = () => session.CurrentUserEmail;
            }

            if (provider?.GetService(typeof(NetworkCanvasViewModel)) is NetworkCanvasViewModel canvas)
            {
                UseLocalOrganizations(canvas);
            }
        }
        catch (Exception e)
        {
            Log.Warning("[OrgMembership] 배선 일부 실패 — 빠진 갈래 없이 진행 ws={Ws} api={Api} code={Code}",
                _ws != null, _api != null, e.GetType().Name);
        }
    }

    /// <summary>로컬 조직 DB 도구를 NetworkCanvasViewModel 에서 연결 — 수락 때 로컬 멤버 추가의 실제 경로.
    /// 테스트는 지역 갈래 우선(이미 꽂힌 값은 덮지 않는다).</summary>
    internal void UseLocalOrganizations(NetworkCanvasViewModel canvas)
    {
        // The ??= assignments keep delegates already injected through Configure. Calling this
        // again with another canvas changes nothing once the delegates are set.
        _findLocalOrgId ??= canvas.FindLocalOrganizationIdAsync;
        _isAlreadyMember ??= canvas.IsLocalOrganizationMemberAsync;
        // 수락 = 사용자의 명시적 경로 — 멤버를 바로 추가한다.
        _addMember ??= (orgId, email) => OnUiAsync(() => canvas.AddMemberToOrganizationAsync(orgId, email));
        _createOrg ??= (orgName, email) => OnUiAsync(() => canvas.CreateOrganizationFromMembershipSuggestionAsync(orgName, email));
    }

    /// <summary>상시 구독 시작 + 언어 구독(표시 문구 즉시 새로고침).</summary>
    public void StartAppMonitoring()
    {
        ConfigureTransport();
        if (_ws == null)
        {
            // 배선 실패 — 상시 구독은 시작하지 않는다
            Log.Warning("[OrgMembership] 상시 구독 못 엶 — 웹소켓 관리자 없음(조직 멤버십 제안이 뜨지 않는다)");
            return;
        }

        try
        {
            StartMonitoring();
        }
        catch (Exception e)
        {
            Log.Warning("[OrgMembership] 상시 구독 못 엶 — 조직 멤버십 제안이 뜨지 않는다 code={Code}", e.GetType().Name);
            return;
        }

        // The flag is set only once a localizer manager exists. If it is missing now, a later
        // StartAppMonitoring call can still attach the handler, and the handler is never attached
        // twice.
        if (!_languageHooked)
        {
            var manager = InsightLocalizer.Manager;
            if (manager != null)
            {
                manager.LanguageDidChange += (_, _) => OnUi(() =>
                {
                    OnPropertyChanged(nameof(CurrentPrompt));
                    OnPropertyChanged(nameof(CurrentReason));
                    OnPropertyChanged(nameof(AcceptLabel));
                    OnPropertyChanged(nameof(IgnoreLabel));
                });
                _languageHooked = true;
            }
        }
    }

    private bool _languageHooked;

    /// <summary>전송·계정·로컬 조직 도구 다리 꽂기 — 테스트 전용. 꽂은 값을 그대로 쓰는 테스트는 SessionManager 도 StartMonitoring 도 필요 없다.</summary>
    public void Configure(
        WebSocketManager? ws = null,
        ApiClient? api = null,
        Func<string>? currentAccount = null,
        Func<string, Task<string?>>? findLocalOrgId = null,
        Func<string, string, Task<bool>>? isAlreadyMember = null,
        Func<string, string, Task>? addMember = null,
        Func<string, string, Task>? createOrg = null)
    {
        if (ws != null) _ws = ws;
        if (api != null) _api = api;
        if (currentAccount != null) _currentAccount = currentAccount;
        if (findLocalOrgId != null) _findLocalOrgId = findLocalOrgId;
        if (isAlreadyMember != null) _isAlreadyMember = isAlreadyMember;
        if (addMember != null) _addMember = addMember;
        if (createOrg != null) _createOrg = createOrg;
    }

    /// <summary>Incoming 스트림 구독 시작.</summary>
    public void StartMonitoring()
    {
        // This is idempotent. A second call, or a call before _ws is wired, does nothing, so
        // StartAppMonitoring can run more than once.
        if (_wsSub != null || _ws == null) return;
        _wsSub = _ws.Incoming
            .Where(env => env.Type == "agent_stream")
            .Subscribe(HandleEnvelope);
        Log.Verbose("[OrgMembership] 상시 구독 시작 (organization_membership_suggestion)");
    }

    /// <summary>구독 중지(앱 로그아웃 등 클린업).</summary>
    public void StopMonitoring()
    {
        _wsSub?.Dispose();
        _wsSub = null;
    }

    /// <summary>푸시 세대(`WebSocketManager.ConnectionGeneration`) 판정의 순수 로직 — 테스트는 이것으로 검증한다.
    ///
    /// 앞 소켓(이전 계정/이전 연결)의 프레임이 새 소켓 Incoming 으로 흘러드는 일이 있다.
    /// 마지막 방어선으로 **프레임에 태그된 세대**가 지금 세대와 다르면 버린다.</summary>
    internal static bool IsStaleGeneration(long envelope, long? current)
        => current is { } g && envelope != g;

    private void HandleEnvelope(WsEnvelope env)
    {
        // A null current generation (no socket) never counts as stale. Only a tagged generation
        // that differs from the live one is dropped. For example, envelope 3 against current 4 is
        // dropped, and envelope 3 against null is kept.
        if (IsStaleGeneration(env.Generation, _ws?.ConnectionGeneration))
        {
            Log.Information("[OrgMembership] 제안 버림 — 앞 소켓에서 온 푸시 envelope={Envelope} now={Now}",
                env.Generation, _ws?.ConnectionGeneration);
            return;
        }
        try
        {
            FeedPayload(env.Payload);
        }
        catch (Exception e)
        {
            Log.Debug("[OrgMembership] agent_stream 봉투 형태 불일치 — 무시 code={Code}", e.GetType().Name);
        }
    }

    /// <summary>payload.data 를 Lanrera.Windows 스키마로 재포장해 큐에 enqueue.
    /// `event` 필드로 디스패치.</summary>
    public void FeedPayload(JsonElement payload)
    {
        if (payload.ValueKind != JsonValueKind.Object) return;
        if (!payload.TryGetProperty("event", out var evtEl)) return;
        var evt = evtEl.GetString();
        if (evt != "organization_membership_suggestion") return;

        // 로그아웃 진행 중이거나 소켓이 끊긴 상태에서는 제안 자체를 버림 — 지금 세션의 제안이 아니다.
        if (AppErrorSender.IsLoggingOut || _ws?.IsConnected == false)
        {
            Log.Information("[OrgMembership] 제안 버림 — 지금 세션이 아니다 loggingOut={LoggingOut}", AppErrorSender.IsLoggingOut);
            return;
        }

        if (!payload.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Object)
        {
            Log.Warning("[OrgMembership] data 누락 — 무시");
            return;
        }

        var email = Str(data, "email").Trim();
        var orgId = Str(data, "org_id").Trim();
        var orgName = Str(data, "org_name").Trim();
        // match_reason is optional and not trimmed. ReasonLabel turns empty or unknown values into
        // null, which hides the reason line.
        var reason = Str(data, "match_reason");

        if (email.Length == 0 || orgId.Length == 0 || orgName.Length == 0)
        {
            Log.Warning("[OrgMembership] 필수 필드 누락(email/org_id/org_name) — 무시");
            return;
        }

        var suggestion = new OrgMembershipSuggestion(email, orgId, orgName, reason);
        Log.Verbose("[OrgMembership] 제안 수신 email={Email} org={Org} reason={Reason}",
            LogPrivacy.MaskEmails(email), LogPrivacy.Shape(orgName), reason);
        _ = EnqueueAsync(suggestion);
    }

    /// <summary>
    /// A missing or non-string property yields an empty string. For the three required fields, that
    /// empty string is then rejected.
    /// </summary>
    private static string Str(JsonElement obj, string prop)
        => obj.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? ""
            : "";

    // ── 큐 조작 ──────────────────────────────────────────────────────────────

    private async Task EnqueueAsync(OrgMembershipSuggestion suggestion)
    {
        // 기능 OFF(설정) — 상시 구독은 유지하되 제안은 아예 큐에 넣지 않는다(배너·무시 기억도 건드리지 않는다)
        if (!IsFeatureEnabled)
        {
            Log.Verbose("[OrgMembership] 기능 OFF(설정) — 제안 skip email={Email}", LogPrivacy.MaskEmails(suggestion.Email));
            return;
        }

        // 이전에 무시한 멤버십(이 계정에서) — 서버가 또 보내도 다시 띄우지 않는다
        var key = suggestion.DedupeKey;
        if (IsDismissed(key))
        {
            Log.Verbose("[OrgMembership] 이전에 무시한 제안 — 재푸시 skip key={Key}", LogPrivacy.MaskEmails(key));
            return;
        }

        // 배너를 띄우기 **전에** 로컬 소속을 본다 — 이미 멤버면 배너 없음.
        if (_isAlreadyMember != null
            && await _isAlreadyMember(suggestion.OrgName, suggestion.Email).ConfigureAwait(false))
        {
            Log.Verbose("[OrgMembership] 이미 로컬 멤버 — 제안 skip email={Email} org={Org}",
                LogPrivacy.MaskEmails(suggestion.Email), LogPrivacy.Shape(suggestion.OrgName));
            return;
        }

        OnUi(() =>
        {
            // This duplicate check and the add below run inside OnUi, and PromoteNextIfNeeded and
            // ApplySuggestionsEnabledSetting also touch the queue through OnUi. The check and the
            // add must stay together in one UI callback, or two pushes for the same email and org
            // could both slip in.
            if (Current?.DedupeKey == key || _pending.Any(p => p.DedupeKey == key))
            {
                Log.Verbose("[OrgMembership] 중복 제안 무시 key={Key}",
                    LogPrivacy.MaskEmails(key));
                return;
            }

            _pending.Add(suggestion);
            PromoteNextIfNeeded();
        });
    }

    private void PromoteNextIfNeeded()
    {
        // Promotion only fills an empty slot. The next suggestion is taken first-in, first-out
        // from the front of the list.
        if (Current != null) return;
        if (_pending.Count == 0) return;
        var next = _pending[0];
        _pending.RemoveAt(0);
        Current = next;
    }

    /// <summary>사용자가 제안 승인(추가하시겠습니까? "예") — 로컬 멤버 추가 + 서버 동기화 + 큐 이동.</summary>
    [RelayCommand]
    public void Accept()
    {
        var suggestion = Current;
        if (suggestion == null) return;
        Log.Information("[OrgMembership] 제안 수락 — 대기 {Pending}건", _pending.Count);
        // The banner is cleared before the local and server work starts, so a slow add never keeps
        // it on screen. Nothing is promoted here; the finally block does that.
        Current = null; // 수락 즉시 배너 닫기 — 로컬/서버 처리는 뒤에서 이어진다

        _ = Task.Run(async () =>
        {
            try
            {
                // 1) 로컬 DB — 같은 이름 조직이 **있으면** 멤버 추가, **없으면 만들고 멤버까지**.
                var localOrgId = _findLocalOrgId != null
                    ? await _findLocalOrgId(suggestion.OrgName).ConfigureAwait(false)
                    : null;

                if (localOrgId != null && _addMember != null)
                {
                    await _addMember(localOrgId, suggestion.Email).ConfigureAwait(false);
                    Log.Verbose("[OrgMembership] 로컬 멤버 추가 org_id={Org} email={Email}",
                        localOrgId, LogPrivacy.MaskEmails(suggestion.Email));
                }
                else if (_createOrg != null)
                {
                    await _createOrg(suggestion.OrgName, suggestion.Email).ConfigureAwait(false);
                    Log.Verbose("[OrgMembership] 로컬 조직 신규 생성(승인) name={Org} email={Email}",
                        LogPrivacy.Shape(suggestion.OrgName), LogPrivacy.MaskEmails(suggestion.Email));
                }

                // 2) cmd 46 network_add_member — 서버의 `/api/network/add_member` POST
                await PostAddMemberAsync(suggestion.OrgId, suggestion.Email).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Log.Warning(e, "[OrgMembership] 수락 처리 실패");
            }
            finally
            {
                // The next suggestion is promoted only after the local add and the POST finish,
                // whether they succeed or fail. Queued banners therefore appear one at a time,
                // never while an accept is still running. Any exception has already been logged in
                // the catch above, so the queue always moves on.
                OnUi(PromoteNextIfNeeded);
            }
        });
    }

    /// <summary>제안 무시 — 이 멤버십(계정·이메일·조직)을 기억해 다시 뜨지 않게 한 뒤 다음 제안으로.</summary>
    [RelayCommand]
    public void Dismiss()
    {
        var suggestion = Current;
        if (suggestion == null) return;
        // The key is written before Current is cleared, while the suggestion is still in hand. A
        // failed save only changes the log line; the banner still closes.
        var saved = RememberDismissed(suggestion.DedupeKey);
        Log.Information("[OrgMembership] 제안 무시 — 대기 {Pending}건 · 무시 키 저장={Saved}", _pending.Count, saved ? "성공" : "실패");
        Current = null;
        PromoteNextIfNeeded();
    }

    /// <summary>설정 저장 때 호출 — 기능을 끄면 현재 배너·대기열을 즉시 비운다(구독은 유지).</summary>
    public void ApplySuggestionsEnabledSetting()
    {
        // Only turning the feature off acts here. Turning it back on leaves the empty queue alone,
        // and new pushes fill it again.
        if (IsFeatureEnabled) return;
        OnUi(() =>
        {
            _pending.Clear();
            Current = null;
        });
        Log.Verbose("[OrgMembership] 기능 OFF(설정) — 현재 배너·대기열 즉시 비움");
    }

    // ── 서버 동기화 (cmd 46) ─────────────────────────────────────────────────

    /// <summary>cmd 46 network_add_member — 서버의 `/api/network/add_member` 에 POST 로 `{org_id, email}` 을 보낸다.</summary>
    private async Task PostAddMemberAsync(string orgId, string email)
    {
        if (_api == null)
        {
            Log.Warning("[OrgMembership] ApiClient 미배선 — add_member 동기화 skip");
            return;
        }
        try
        {
            var ok = await _api.PostJsonAsync("/api/network/add_member", new AddMemberBody(orgId, email))
                .ConfigureAwait(false);
            if (ok)
            {
                Log.Verbose("[OrgMembership] add_member 동기화 완료 org_id={Org} email={Email}",
                    orgId, LogPrivacy.MaskEmails(email));
            }
            else
            {
                // A failed sync leaves the local member in place. The key is not remembered as
                // dismissed, so the server's next push can show the same suggestion again unless
                // the local membership check catches it.
                Log.Debug("[OrgMembership] add_member 동기화 실패 — 로컬 추가는 유지 · 서버가 같은 제안을 다시 보낼 수 있음 org_id={Org}", orgId);
            }
        }
        catch (Exception e)
        {
            Log.Warning(e, "[OrgMembership] add_member 송신 실패");
        }
    }

    // ── 무시한 제안 기억 ─────────────────────────────────────────────────────

    private string Account => (_currentAccount?.Invoke() ?? "").Trim().ToLowerInvariant();

    /// <summary>이 계정에서 무시한 제안인지(푸시 재전송 거르기).</summary>
    private bool IsDismissed(string key)
    {
        var account = Account;
        // With no account, every suggestion counts as not dismissed, so suggestions still appear
        // while there is no session.
        if (account.Length == 0) return false; // 세션 없음 — 기록도 읽기도 하지 않는다
        lock (_gate)
            return _dismissedByAccount.TryGetValue(account, out var keys) && keys.Contains(key);
    }

    /// <summary>무시 내역에 넣고 즉시 저장 — 이 계정·이 멤버십은 다시 뜨지 않는다. 계정을 못 잡으면 기록하지 않는다.
    ///
    /// 200개를 넘으면 가장 오래된 키부터 잘라낸다(리스트 끝에 새 키 추가).
    /// 디스크 쪽에만 있는 키도 보존 병합한다 — 다른 프로세스가 남긴 무시 내역을 밀어내지 않는다.
    /// 저장 실패는 Warning(Verbose 아님) — 내역이 날아가면 무시한 제안이 계속 뜬다(사용자가 겪는 증상).
    /// @return 디스크 저장 성공 여부.</summary>
    private bool RememberDismissed(string key)
    {
        var account = Account;
        if (account.Length == 0)
        {
            Log.Warning("[OrgMembership] 무시 키 저장 안 함 — 현재 계정 없음(재푸시 때 같은 제안이 다시 뜬다)");
            return false;
        }
        lock (_gate)
        {
            if (!_dismissedByAccount.TryGetValue(account, out var keys))
            {
                keys = [];
                _dismissedByAccount[account] = keys;
            }
            // A key that is already stored reports success without writing the file again.
            if (keys.Contains(key)) return true; // 이미 기록됨
            keys.Add(key);
            // Trimming drops the oldest keys from the front. For example, 201 keys gives
            // RemoveRange(0, 1), leaving the newest 200.
            if (keys.Count > MaxDismissedKeys)
                keys.RemoveRange(0, keys.Count - MaxDismissedKeys);
            return Save();
        }
    }

    /// <summary>로그아웃/계정 삭제 — 다른 계정 기록이 새지 않게 전부 비운다.
    /// 파일까지 지운다 — 디스크에 남은 무시 기록을 다음 기동의 Load() 가 다시 읽어 올리지 않게.</summary>
    public void ClearAll()
    {
        lock (_gate)
        {
            // The reset is logged only when something was actually cleared. The file is deleted
            // either way.
            var wasEmpty = _dismissedByAccount.Count == 0;
            _dismissedByAccount.Clear();
            try
            {
                // The file is deleted even when memory was empty, because Load would bring a stale
                // file back on the next start.
                if (File.Exists(_path)) File.Delete(_path);
            }
            catch (Exception e)
            {
                Log.Warning("[OrgMembership] 무시 키 파일 삭제 실패 code={Kind} hr=0x{HResult:X8} — 로그아웃·계정 삭제 뒤에도 파일이 남는다(다음 기동에 다시 읽힌다)",
                    e.GetType().Name, e.HResult);
            }
            if (!wasEmpty) Log.Verbose("[OrgMembership] 무시 키 전체 리셋(로그아웃/계정삭제) — 교차계정 누출 차단");
        }
    }

    /// <summary>cmd 46 본문.</summary>
    private sealed record AddMemberBody(
        [property: System.Text.Json.Serialization.JsonPropertyName("org_id")] string OrgId,
        [property: System.Text.Json.Serialization.JsonPropertyName("email")] string Email);

    private GuardedJsonFile<Dictionary<string, List<string>>> File_
        => _file ??= new GuardedJsonFile<Dictionary<string, List<string>>>(
            () => _path,
            tag: "[OrgMembership]",
            lossNote: " — 무시했던 제안이 다시 뜰 수 있다");
    private GuardedJsonFile<Dictionary<string, List<string>>>? _file;

    private void Load()
    {
        try
        {
            var loaded = File_.Load();
            if (loaded != null)
                _dismissedByAccount = new Dictionary<string, List<string>>(loaded, StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception e)
        {
            Log.Warning("[OrgMembership] 무시 키 파일 읽기 실패 code={Kind} hr=0x{HResult:X8} — 빈 목록으로 시작(무시했던 제안이 다시 뜰 수 있다)",
                e.GetType().Name, e.HResult);
        }
    }

    private bool Save()
    {
        try
        {
            // The AppData folder may not exist yet on a first save.
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // The merge callback adds accounts and keys that exist only on disk into the in-memory
            // map, so a save never erases dismissals written by another process. Keys merged this
            // way go to the end and are not trimmed against MaxDismissedKeys here.
            return File_.Save(() => _dismissedByAccount, disk =>
            {
                foreach (var (account, keys) in disk)
                {
                    if (!_dismissedByAccount.TryGetValue(account, out var current))
                        _dismissedByAccount[account] = keys;
                    else
                        foreach (var key in keys)
                            if (!current.Contains(key)) current.Add(key);
                }
            });
        }
        catch (Exception e)
        {
            Log.Warning("[OrgMembership] 무시 키 저장 실패 keys={N} code={Kind} hr=0x{HResult:X8} — 재시작 뒤 무시한 제안이 다시 뜰 수 있다",
                _dismissedByAccount.Values.Sum(l => l?.Count ?? 0), e.GetType().Name, e.HResult);
            return false;
        }
    }

    private static void OnUi(Action action) =>
        UiThread.RunOrPost(() => action());

    /// <summary>UI 스레드에서 await 로 도는 도구(조직 DB 추가/생성)를 돌리고 끝까지 기다린다.</summary>
    private static Task OnUiAsync(Func<Task> work)
    {
        // The work runs inline when there is no UI thread, as in tests, or when the caller is
        // already on the UI thread. Posting from the UI thread and then waiting on it could stall.
        if (!UiThread.HasUi || UiThread.IsOnUiThread) return work();
        // UI 스레드로 넘긴 작업의 완료(또는 예외)를 호출부에 그대로 돌려준다.
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        UiThread.Post(async () =>
        {
            try
            {
                await work();
                done.TrySetResult();
            }
            catch (Exception e)
            {
                // Failures from the UI-side tool reach the caller through the task, so the catch
                // in Accept logs them.
                done.TrySetException(e);
            }
        });
        return done.Task;
    }
}
