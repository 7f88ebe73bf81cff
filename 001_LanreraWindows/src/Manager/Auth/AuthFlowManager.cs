using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Lanrera.Windows.Utilities;
using Lanrera.Windows.ViewModels;
using Serilog;

namespace Lanrera.Windows.Manager.Auth;

/// <summary>
/// Onboarding(step) never checks the step's range; RouteFor only produces steps 0 through 4.
/// </summary>
public readonly struct AuthRoute
{
    /// <summary>true → 메인 UI(권한 완료), false → 온보딩 Step.</summary>
    public bool IsMainUI { get; }
    /// <summary>온보딩 Step 번호임 (0=로그인, 1=디바이스체크, 2=이메일연동, 3=보안정책, 4=초기동기화) — IsMainUI==false 일 때만 유효.</summary>
    public int Step { get; }

    private AuthRoute(bool isMainUI, int step) { IsMainUI = isMainUI; Step = step; }

    public static AuthRoute Onboarding(int step) => new(false, step);
    /// <summary>
    /// Step is 0 here but carries no meaning; callers must check IsMainUI first.
    /// </summary>
    public static AuthRoute MainUI => new(true, 0);

    public override string ToString() => IsMainUI ? "MainUI" : $"Onboarding(step:{Step})";
}

public sealed class AuthFlowSession
{
    [JsonPropertyName("phase")] public AuthPhase Phase { get; set; }
    /// <summary>
    /// Unix seconds stored as a double; every writer sets it from ToUnixTimeSeconds, so it is
    /// always a whole number.
    /// </summary>
    [JsonPropertyName("lastUpdatedAt")] public double LastUpdatedAt { get; set; }

    public AuthFlowSession() { }
    public AuthFlowSession(AuthPhase phase, double lastUpdatedAt) { Phase = phase; LastUpdatedAt = lastUpdatedAt; }

    /// <summary>
    /// A property, not a field, so each read stamps the current time and returns a new instance.
    /// </summary>
    public static AuthFlowSession FreshStart => new(AuthPhase.Login, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
    public static AuthFlowSession Completed => new(AuthPhase.Completed, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
}

public sealed class AuthFlowManager
{
    public static AuthFlowManager Shared { get; } = new();

    private readonly object _gate = new();
    /// <summary>런타임 1회 가드: Start 는 프로세스당 한 번만 동작한다.</summary>
    private bool _hasStarted;
    /// <summary>RouteHandler 가 대입되기 전에 Emit 된 마지막 라우트. RouteHandler 가 처음 대입될 때 한 번 전달된다.</summary>
    private AuthRoute? _pendingRoute;
    private Action<AuthRoute>? _routeHandler;
    public Action<AuthRoute>? RouteHandler
    {
        get => _routeHandler;
        set
        {
            // The new handler is stored before the pending route is taken. An Emit racing with
            // this setter then either reaches the handler directly or leaves a route behind to be
            // delivered here.
            _routeHandler = value;
            AuthRoute? pending;
            lock (_gate) { pending = _pendingRoute; _pendingRoute = null; }
            // Only the last route emitted before a handler existed is replayed; earlier ones were
            // overwritten. Assigning null throws the pending route away.
            if (value is not null && pending is { } p) value(p);
        }
    }
    public Action<AuthFlowSession>? PersistHandler { get; set; }
    public Func<AuthFlowSession>? LoadHandler { get; set; }

    /// <summary>튜토리얼 시작 요청. 인자는 온보딩에서 시작된 요청인지(fromOnboarding)를 나타낸다.</summary>
    public Action<bool>? TutorialStartHandler { get; set; }

    public LoginScenario LoginScenario { get; private set; } = LoginScenario.FirstLogin;

    /// <summary>
    /// 튜토리얼 완료 여부 제공자.
    /// 진입 관문(RouteToEntryDestination) 에서 튜토리얼이 완료됐으면 MainUI 로 보낼지 판단하는 데 쓴다.
    /// </summary>
    public Func<bool>? TutorialIsCompletedProvider { get; set; }

    private readonly string _sessionPath = Path.Combine(AppDataFolder.Root, "auth-flow-session.json");
    private readonly string _legacyOnboardingPath = Path.Combine(AppDataFolder.Root, "onboarding-state.json");

    private AuthFlowSession _currentSession = AuthFlowSession.FreshStart;
    public AuthFlowSession CurrentSession { get { lock (_gate) return _currentSession; } }
    public AuthPhase CurrentPhase => CurrentSession.Phase;

    /// <summary>
    /// phase 가 설정될 때마다 발화한다(Start / ResetAuthPhase / Notify 의 전이).
    /// 구독자 예외는 로그만 남기고 무시한다.
    /// </summary>
    public event Action<AuthPhase>? PhaseChanged;

    private AuthFlowManager() { }

    // MARK: - Routing

    private void Emit(AuthRoute view)
    {
        var handler = _routeHandler;
        if (handler is not null) { handler(view); return; }
        // Only the most recent route is kept. Emit calls the handler outside the lock, so the
        // handler runs on the caller's thread.
        lock (_gate) { _pendingRoute = view; }

        // RouteHandler 가 아직 없으면 라우트를 보관해 두고, 온보딩 커서에도 바로 반영한다.
        ApplyRouteToCursor(view);
    }

    /// <summary>RouteHandler 가 없을 때 라우트를 온보딩 상태(OnboardingStateManager)의 커서에 반영한다.
    /// MainUI 면 온보딩 완료로 표시하고, 아니면 현재 페이지를 Step 으로 맞춘다.</summary>
    private static void ApplyRouteToCursor(AuthRoute view)
    {
        try
        {
            var onboarding = OnboardingStateManager.Shared;
            if (view.IsMainUI) onboarding.MarkOnboardingCompleted();
            else onboarding.CurrentPage = view.Step;
        }
        catch { /* 실패해도 라우팅은 계속한다 */ }
    }

    // MARK: - Lifecycle

    /// <summary>
    /// lifecycle 진입점. 프로세스당 1회만 동작한다.
    /// 저장된 세션(없으면 구온보딩 상태 마이그레이션, 그것도 없으면 신규)을 읽어
    /// LoginScenario 를 분류한다. 완료+토큰은 진입 관문으로, 완료+무토큰은 온보딩
    /// Step 0 으로, 그 외에는 현재 phase 의 화면으로 보낸다.</summary>
    public void Start(bool hasToken)
    {
        var alreadyStarted = false;
        // The flag is set before any loading happens, so a Start that throws part way through
        // cannot be retried in this process.
        lock (_gate) { if (_hasStarted) alreadyStarted = true; else _hasStarted = true; }
        if (alreadyStarted) return;

        // 세션 로드 → 없으면 구온보딩 상태 마이그레이션 → 없으면 신규.
        var loaded = (LoadHandler ?? DefaultLoad)();
        if (loaded is not null)
        {
            lock (_gate) { _currentSession = loaded; }
            // With Completed but no token the user has finished setup before, so this counts as
            // ReLogin. An unfinished session uses the onboarding flag instead.
            LoginScenario = loaded.Phase == AuthPhase.Completed
                ? (hasToken ? LoginScenario.NormalReturn : LoginScenario.ReLogin)
                : (ReadHasLoggedIn() ? LoginScenario.ReLogin : LoginScenario.FirstLogin);
        }
        else
        {
            var fresh = AuthFlowSession.FreshStart;
            lock (_gate) { _currentSession = fresh; }
            (PersistHandler ?? DefaultPersist)(fresh);
            LoginScenario = ReadHasLoggedIn() ? LoginScenario.ReLogin : LoginScenario.FirstLogin;
        }

        var phase = CurrentSession.Phase;
        Log.Information("[AuthFlow] Start hasToken={HasToken} phase={Phase} scenario={Scenario}", hasToken, phase, LoginScenario);
        // Fired before any route is emitted, so subscribers see the phase before the screen
        // changes.
        RaisePhaseChanged(phase);

        if (phase == AuthPhase.Completed)
        {
            if (hasToken)
            {
                RouteToEntryDestination();
            }
            else
            {
                // The phase stays Completed here. After a fresh login, DidCompleteLogin then maps
                // Completed to Completed and takes the entry-gate branch in Notify.
                Emit(AuthRoute.Onboarding(0));
            }
            return;
        }

        // 중간 phase / 미완료 → 현재 phase 의 화면으로.
        RouteForCurrentPhase();
    }

    // MARK: - Reset

    /// <summary>
    /// phase 를 되돌리고 저장한다. 라우팅은 하지 않는다.
    /// preserveCompletion=true 면 Completed 를 유지하고, false 면 Login 으로 리셋한다.
    /// </summary>
    public void ResetAuthPhase(bool preserveCompletion)
    {
        var resolved = preserveCompletion ? AuthPhase.Completed : AuthPhase.Login;
        var session = new AuthFlowSession(resolved, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        lock (_gate) { _currentSession = session; }
        (PersistHandler ?? DefaultPersist)(session);
        Log.Information("[AuthFlow] ResetAuthPhase preserve={Preserve} → phase={Phase} scenario={Scenario}", preserveCompletion, resolved, LoginScenario);
        RaisePhaseChanged(resolved);
    }

    /// <summary>
    /// 진입점 분류(FirstLogin/ReLogin)와 Login 으로의 phase 리셋을 한 번에 수행한다.</summary>
    public void ClassifyAndReset(bool hasCompletedRecord)
    {
        // LoginScenario is set before the reset, so the log line and PhaseChanged subscribers in
        // ResetAuthPhase already see the new scenario.
        LoginScenario = hasCompletedRecord ? LoginScenario.ReLogin : LoginScenario.FirstLogin;
        ResetAuthPhase(preserveCompletion: false);
    }

    // MARK: - Event Processing

    /// <summary>화면/백엔드 이벤트를 phase 전이로 해석하고 저장 + 라우팅을 함께 수행한다.</summary>
    public void Notify(AuthFlowEvent ev)
    {
        var current = CurrentSession.Phase;
        var next = NextPhase(ev, current);
        if (next is null)
        {
            Log.Debug("[AuthFlow] Notify({Event}) — phase={Phase} 에서 전이 없음 (ignore)", ev, current);
            return;
        }

        Log.Information("[AuthFlow] Notify({Event}) {From} → {To} scenario={Scenario}", ev, current, next, LoginScenario);
        // Completed has no route, so Advance only saves and raises the event; the switch below
        // decides the screen.
        Advance(nextPhase: next, route: RouteFor(next.GetValueOrDefault()));

        if (next == AuthPhase.Completed)
        {
            // 완료 시: 첫 로그인은 튜토리얼 시작, 그 외 시나리오는 진입 관문으로 보낸다.
            switch (LoginScenario)
            {
                case LoginScenario.FirstLogin:
                    // The true argument marks the request as coming from onboarding. Only
                    // FirstLogin sends it; every other scenario goes through
                    // RouteToEntryDestination, which passes false.
                    TutorialStartHandler?.Invoke(true);
                    break;
                case LoginScenario.NormalReturn:
                case LoginScenario.ReLogin:
                case LoginScenario.TokenExpired:
                    RouteToEntryDestination();
                    break;
            }
        }
    }

    /// <summary>세션 강제 종료 — phase 리셋 + 온보딩 Step 0 복귀.
    /// Completed(정상 사용 중 만료)만 preserve=true 이고 LoginScenario 를 TokenExpired 로 바꾼다.
    /// 그 외(로그인 도중 만료 등)는 Login 으로 리셋한다.</summary>
    public void HandleSessionInvalidated()
    {
        var wasCompleted = CurrentSession.Phase == AuthPhase.Completed;
        // Only a session that had completed becomes TokenExpired; an invalidation part way through
        // onboarding keeps the current scenario.
        if (wasCompleted) LoginScenario = LoginScenario.TokenExpired;
        Log.Information("[AuthFlow] HandleSessionInvalidated preserve={Preserve} scenario={Scenario}", wasCompleted, LoginScenario);
        ResetAuthPhase(preserveCompletion: wasCompleted);
        Emit(AuthRoute.Onboarding(0));
    }

    /// <summary>
    /// 로그아웃 요청 — LoginScenario 재분류 + Login 으로 phase 리셋 + 온보딩 Step 0 복귀.</summary>
    public void HandleLogoutRequested(LogoutTrigger trigger = LogoutTrigger.UserAction)
    {
        var hadLoggedIn = ReadHasLoggedIn();
        // Reclassified from the stored flag rather than the current scenario, so a TokenExpired
        // scenario does not survive a logout.
        LoginScenario = hadLoggedIn ? Lanrera.Windows.Manager.Auth.LoginScenario.ReLogin : Lanrera.Windows.Manager.Auth.LoginScenario.FirstLogin;
        Log.Information("[AuthFlow] HandleLogoutRequested trigger={Trigger} hasLoggedIn={Had} scenario={Scenario}", trigger, hadLoggedIn, LoginScenario);
        ResetAuthPhase(preserveCompletion: false);
        Emit(AuthRoute.Onboarding(0));
    }

    // MARK: - Internals

    /// <summary>phase/세션 갱신 + 저장 + 라우팅을 한 갈래로 모은다.</summary>
    private void Advance(AuthPhase? nextPhase, AuthRoute? route)
    {
        AuthFlowSession session;
        lock (_gate)
        {
            session = new AuthFlowSession(nextPhase ?? _currentSession.Phase, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            _currentSession = session;
        }
        (PersistHandler ?? DefaultPersist)(session);
        // Set only on reaching Completed, so later launches and logouts classify as ReLogin
        // instead of FirstLogin.
        if (session.Phase == AuthPhase.Completed) WriteHasLoggedIn(true);
        RaisePhaseChanged(session.Phase);
        if (route is { } r) Emit(r);
    }

    private void RaisePhaseChanged(AuthPhase phase)
    {
        try { PhaseChanged?.Invoke(phase); }
        catch (Exception ex) { Log.Warning(ex, "[AuthFlow] PhaseChanged 구독자 예외 — 무시 phase={Phase}", phase); }
    }

    /// <summary>
    /// 완료 상태의 진입 관문. 튜토리얼 시작을 요청하고(fromOnboarding=false),
    /// 튜토리얼이 완료됐으면 MainUI 로 보낸다.</summary>
    private void RouteToEntryDestination()
    {
        var tutorialDone = TutorialIsCompletedProvider?.Invoke() ?? false;
        Log.Information("[AuthFlow] RouteToEntryDestination tutorialDone={Done} scenario={Scenario}", tutorialDone, LoginScenario);
        // The tutorial handler is asked to start even when the tutorial is already done. MainUI is
        // emitted only when the provider reports completion, so a missing provider never reaches
        // MainUI.
        TutorialStartHandler?.Invoke(false);
        if (tutorialDone) Emit(AuthRoute.MainUI);
    }

    /// <summary>phase 가 담당하는 라우팅 대상(Completed 는 null).</summary>
    private static AuthRoute? RouteFor(AuthPhase phase)
        => phase == AuthPhase.Completed
            ? null
            : AuthRoute.Onboarding(StepIndex(phase));

    /// <summary>세션 복원 직후처럼 저장 없이 현재 session.Phase 로 라우팅한다.</summary>
    private void RouteForCurrentPhase()
    {
        if (RouteFor(CurrentSession.Phase) is { } r) Emit(r);
    }

    /// <summary>
    /// Must match the step numbers documented on AuthRoute.Step. An unknown phase, including
    /// Completed, falls back to step 0.
    /// </summary>
    private static int StepIndex(AuthPhase phase) => phase switch
    {
        AuthPhase.Login => 0, AuthPhase.DeviceCheck => 1, AuthPhase.EmailIntegration => 2,
        AuthPhase.SecurityPolicy => 3, AuthPhase.InitialSync => 4, _ => 0,
    };

    /// <summary>이벤트 × 현재 phase → 다음 phase(허용하지 않은 순서는 무시된다).
    /// 어느 전이도 허용하지 않으면 null(무시).</summary>
    private static AuthPhase? NextPhase(AuthFlowEvent ev, AuthPhase phase) => ev switch
    {
        AuthFlowEvent.DidCompleteLogin => phase == AuthPhase.Login ? AuthPhase.DeviceCheck : (phase == AuthPhase.Completed ? AuthPhase.Completed : null),
        AuthFlowEvent.DidCheckDeviceFirst => phase == AuthPhase.DeviceCheck ? AuthPhase.EmailIntegration : null,
        AuthFlowEvent.DidCheckDeviceReturning => phase == AuthPhase.DeviceCheck ? AuthPhase.SecurityPolicy : null,
        AuthFlowEvent.DidIntegrateAccount => phase == AuthPhase.EmailIntegration ? AuthPhase.SecurityPolicy : null,
        AuthFlowEvent.DidAcceptPolicy => phase == AuthPhase.SecurityPolicy ? AuthPhase.InitialSync : null,
        AuthFlowEvent.DidCompleteInitialSync => phase == AuthPhase.InitialSync ? AuthPhase.Completed : null,
        _ => null,
    };

    // MARK: - Storage

    private void DefaultPersist(AuthFlowSession session)
    {
        // A failed write is swallowed, so the in-memory session can run ahead of disk; the next
        // launch resumes from the older saved phase.
        try { Directory.CreateDirectory(Path.GetDirectoryName(_sessionPath)!); AtomicFile.WriteAllText(_sessionPath, JsonSerializer.Serialize(session, JsonOpts)); }
        catch { /* best-effort */ }
    }

    private AuthFlowSession? DefaultLoad()
    {
        // 세션 파일 우선 — 없으면 구온보딩 상태(onboarding-state.json)에서 마이그레이션한다.
        try
        {
            if (File.Exists(_sessionPath))
            {
                // A "null" JSON body or a corrupt file falls through to the legacy migration
                // instead of failing startup.
                var session = JsonSerializer.Deserialize<AuthFlowSession>(File.ReadAllText(_sessionPath), JsonOpts);
                if (session is not null) return session;
            }
        }
        catch { }

        var migrated = MigrateFromLegacy();
        // The migrated session is saved to the new file, so the legacy file is read only until
        // that save succeeds.
        if (migrated is not null) { (PersistHandler ?? DefaultPersist)(migrated); return migrated; }
        return null;
    }

    /// <summary>구온보딩 상태를 읽어, 완료된 온보딩(페이지 5 이상 또는 HasReachedAIPersona)이면 Completed 세션으로 옮긴다. 그 외에는 null.</summary>
    private AuthFlowSession? MigrateFromLegacy()
    {
        try
        {
            if (!File.Exists(_legacyOnboardingPath)) return null;
            using var doc = JsonDocument.Parse(File.ReadAllText(_legacyOnboardingPath));
            var root = doc.RootElement;
            var page = ReadInt(root, "CurrentPage");
            var reached = ReadBool(root, "HasReachedAIPersona");

            // Page 5 is past the last step index (4), so any legacy page of 5 or more means
            // onboarding was finished. Any other legacy state returns null, and Start then treats
            // the launch as a fresh start.
            if (page >= 5 || reached)
            {
                WriteHasLoggedIn(true);
                return AuthFlowSession.Completed;
            }
        }
        catch { }
        return null;
    }

    private static int ReadInt(JsonElement root, string name)
        => root.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.Number ? e.GetInt32() : 0;
    private static bool ReadBool(JsonElement root, string name)
        => root.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.True;

    private static bool ReadHasLoggedIn() { try { return OnboardingStateManager.Shared.HasLoggedIn; } catch { return false; } }
    private static void WriteHasLoggedIn(bool value) { try { OnboardingStateManager.Shared.HasLoggedIn = value; } catch { } }

    /// <summary>
    /// Enums are stored by name, so reordering AuthPhase values does not corrupt saved sessions,
    /// but renaming one does.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        Converters = { new JsonStringEnumConverter() },
    };
}
