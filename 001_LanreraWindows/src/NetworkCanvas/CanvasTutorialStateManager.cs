using System;
using System.IO;
using System.Text.Json;
using Lanrera.Windows.Manager;
using Lanrera.Windows.Utilities;
using Lanrera.Windows.ViewModels;
using Serilog;

namespace Lanrera.Windows.NetworkCanvas;

/// <summary>
/// 네트워크 캔버스 튜토리얼 단계 머신 (CanvasTutorialStateManager.swift 포트).
/// <para>캔버스 튜토리얼의 단일 소유권은 이 매니저. phase 변경은
/// PhaseChanged 이벤트 + <see cref="RouteHandler"/>로 전달한다.</para>
/// <para>영속: AppDataFolder.Root 아래 <c>network-canvas-tutorial.json</c> —
/// 재시작 시 이전 단계로 복귀. 마이그레이션: 단계 파일이 없더라도
/// OnboardingStateManager.HasReachedAIPersona(완료 기록)가 있으면 Completed로 시작
/// — 이 기능 도입 전부터 쓰던 사용자의 첫 실행에서 튜토리얼이 들이닥치지 않도록 한다.</para>
/// </summary>
public sealed class CanvasTutorialStateManager
{
    /// <summary>
    /// Lazy makes the first access build the single instance exactly once, and the constructor
    /// reads the disk state at that moment.
    /// </summary>
    static readonly Lazy<CanvasTutorialStateManager> _lazy = new(() => new CanvasTutorialStateManager());
    public static CanvasTutorialStateManager Shared => _lazy.Value;

    bool _hasStarted;

    /// <summary>현재 단계.</summary>
    public CanvasTutorialPhase Phase { get; private set; } = CanvasTutorialPhase.NetworkIntro;

    /// <summary>인트로 표시 완료(중도 나가기·재시작에도 유지 — 다시 안 보임).</summary>
    public bool HasShownNetworkIntro { get; private set; }

    /// <summary>AI 단체 추측 요청을 시도했는지(호출 1회 원칙).</summary>
    public bool HasRequestedOrgSuggestion { get; private set; }

    /// <summary>단계 변경 — 캔버스 뷰가 구독.</summary>
    public event Action<CanvasTutorialPhase> PhaseChanged;

    /// <summary>
    /// 다른 튜토리얼로 이동 요청.
    /// </summary>
    public event Action NextTutorialRequested;

    /// <summary>
    /// 단계별 라우팅 훅 — 현재 단계에 맞는 캔버스 레이어로 전환하도록 배선한다.
    /// </summary>
    public Action RouteHandler { get; set; }

    readonly string _path = Path.Combine(AppDataFolder.Root, "network-canvas-tutorial.json");

    CanvasTutorialStateManager() => Load();

    /// <summary>
    /// 시작. 이미 시작됐으면 무시(중복 호출 방지).
    /// forceFresh — 완료 단계도 처음으로.
    /// </summary>
    public void Start(bool forceFresh = false)
    {
        // Start runs only once until Reset or MarkSessionEnded clears _hasStarted, so repeated
        // view loads do not re-fire events.
        if (_hasStarted)
        {
            Log.Debug("[CanvasTutorial] Start 재호출 — 이미 시작됨 phase={Phase}", Phase);
            return;
        }
        _hasStarted = true;
        if (forceFresh)
        {
            Phase = CanvasTutorialPhase.NetworkIntro;
            HasShownNetworkIntro = false;
            HasRequestedOrgSuggestion = false;
            Save();
            Log.Information("[CanvasTutorial] Start(forceFresh) → phase={Phase}", Phase);
        }
        else
        {
            // Reads the disk state again rather than relying on the constructor's load. If the
            // file is missing and there is no completion record, the values already in memory are
            // kept.
            Load(); // 재시작 영속 단계 복원
            Log.Information("[CanvasTutorial] Start — 디스크 복원 phase={Phase} introShown={Intro} orgReq={Org}",
                Phase, HasShownNetworkIntro, HasRequestedOrgSuggestion);
        }
        // Subscribers get the phase before RouteHandler runs, so the target layer can already see
        // the restored phase.
        PhaseChanged?.Invoke(Phase);
        RouteForCurrentPhase();
    }

    /// <summary>단계에 맞는 캔버스 레이어로 라우팅(진입·재시작). Completed는 라우팅하지 않음.</summary>
    void RouteForCurrentPhase()
    {
        if (Phase == CanvasTutorialPhase.Completed) return;
        if (RouteHandler == null)
            Log.Warning("[CanvasTutorial] RouteHandler 미배선 — 라우팅 유실 phase={Phase}", Phase);
        else
        {
            Log.Information("[CanvasTutorial] 캔버스 라우팅 phase={Phase}", Phase);
            RouteHandler();
        }
    }

    /// <summary>인트로 "둘러보기" → AI제안 단계.</summary>
    public void NotifyDismissNetworkIntro()
    {
        if (Phase != CanvasTutorialPhase.NetworkIntro)
        {
            Log.Debug("[CanvasTutorial] DismissNetworkIntro 무시 — phase={Phase}", Phase);
            return;
        }
        Advance(CanvasTutorialPhase.AiOrgProposal);
    }

    /// <summary>AI 풍선 "이 캔버스로" → 일반 탐색 단계.</summary>
    public void NotifyChooseStayCanvas()
    {
        if (Phase != CanvasTutorialPhase.AiOrgProposal)
        {
            Log.Debug("[CanvasTutorial] ChooseStayCanvas 무시 — phase={Phase}", Phase);
            return;
        }
        Advance(CanvasTutorialPhase.CanvasExplore);
    }

    /// <summary>
    /// AI 풍선/탐색 "다른 튜토리얼" → 완료 처리 + 이동 요청 이벤트.
    /// </summary>
    public void NotifyChooseNextTutorial()
    {
        if (Phase is not (CanvasTutorialPhase.AiOrgProposal
            or CanvasTutorialPhase.CanvasExplore))
        {
            Log.Debug("[CanvasTutorial] ChooseNextTutorial 무시 — phase={Phase}", Phase);
            return;
        }
        // Completed is saved and announced before NextTutorialRequested, so a handler that
        // navigates away will observe the final phase.
        Advance(CanvasTutorialPhase.Completed);
        NextTutorialRequested?.Invoke();
    }

    // ── 표시 기록 ──

    /// <summary>인트로 표시 기록.</summary>
    public void MarkNetworkIntroShown()
    {
        if (HasShownNetworkIntro) return;
        HasShownNetworkIntro = true;
        Save();
    }

    /// <summary>단체 추측 요청 1회 게이트.</summary>
    public void MarkOrgSuggestionRequested()
    {
        if (HasRequestedOrgSuggestion) return;
        HasRequestedOrgSuggestion = true;
        Save();
    }

    /// <summary>
    /// 캔버스 튜토리얼 재설정.
    /// preserveCompletion=true: 이미 완료한 사용자 — 완료 상태 유지.
    /// </summary>
    public void ResetTutorialPhase(bool preserveCompletion)
    {
        if (preserveCompletion)
        {
            Phase = CanvasTutorialPhase.Completed;
            HasShownNetworkIntro = true;
            HasRequestedOrgSuggestion = true;
        }
        else
        {
            Phase = CanvasTutorialPhase.NetworkIntro;
            HasShownNetworkIntro = false;
            HasRequestedOrgSuggestion = false;
        }
        _hasStarted = false; // 다시 Start 할 수 있게 게이트 해제
        // Saving happens before the event, so a subscriber that reloads state reads the reset
        // values.
        Save();
        PhaseChanged?.Invoke(Phase);
        Log.Information("[CanvasTutorial] Reset preserveCompletion={Preserve} → phase={Phase}", preserveCompletion, Phase);
    }

    /// <summary>세션 종료 — 기동 1회 가드만 해제, phase는 유지.</summary>
    public void MarkSessionEnded()
    {
        _hasStarted = false;
        Log.Information("[CanvasTutorial] 세션 종료 — 기동 가드 해제 (phase={Phase} 보존)", Phase);
    }

    // MARK: - 내부

    void Advance(CanvasTutorialPhase next)
    {
        var from = Phase;
        Phase = next; // 메모리 전이 먼저(저장 실패여도 현 세션 진행)
        bool ok = Save();
        PhaseChanged?.Invoke(next);
        Log.Information("[CanvasTutorial] Advance {From} → {To} · 저장={Saved}", from.ToString(), next.ToString(), ok ? "성공" : "실패");
    }

    void Load()
    {
        try
        {
            if (!File.Exists(_path))
            {
                MigrateFromLegacy();
                return;
            }
            var p = JsonSerializer.Deserialize<PersistedState>(File.ReadAllText(_path));
            // A file that contains the JSON literal null deserializes to null and is treated like
            // a missing file.
            if (p == null) { MigrateFromLegacy(); return; }
            // An unknown phase name falls back to NetworkIntro, but both flags keep their stored
            // values.
            Phase = Enum.TryParse<CanvasTutorialPhase>(p.Phase, out var ph) ? ph : CanvasTutorialPhase.NetworkIntro;
            HasShownNetworkIntro = p.HasShownNetworkIntro;
            HasRequestedOrgSuggestion = p.HasRequestedOrgSuggestion;
        }
        catch (Exception ex)
        {
            // Any read or parse error is handled the same way as a missing file, so startup never
            // fails on a bad state file.
            Log.Warning(ex, "[CanvasTutorial] 영속 파일 손상 — 완료기록으로 재판정");
            MigrateFromLegacy();
        }
    }

    /// <summary>
    /// 단계 파일이 없는 첫 실행 — OnboardingStateManager에 완료 기록(HasReachedAIPersona)이
    /// 있으면 이 기능 도입 이전부터 쓰던 사용자로 판정해 Completed로 시작한다.
    /// </summary>
    void MigrateFromLegacy()
    {
        try
        {
            // If reading the onboarding state throws, the catch below leaves the current in-memory
            // phase untouched.
            if (!OnboardingStateManager.Shared.HasReachedAIPersona)
            {
                Log.Information("[CanvasTutorial] 마이그레이션 — 완료기록 없음 → 신규");
                return;
            }
            Phase = CanvasTutorialPhase.Completed;
            HasShownNetworkIntro = true;
            HasRequestedOrgSuggestion = true;
            Save();
            Log.Information("[CanvasTutorial] 마이그레이션 — 완료기록 있음 → 기존 사용자 면제");
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[CanvasTutorial] 마이그레이션 판정 실패 — 신규로 진행");
        }
    }

    /// <summary>원자적 저장(AtomicFile) — 실패하면 false.</summary>
    bool Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            var payload = new PersistedState(
                Phase: Phase.ToString(),
                HasShownNetworkIntro: HasShownNetworkIntro,
                HasRequestedOrgSuggestion: HasRequestedOrgSuggestion,
                LastUpdatedAt: DateTime.UtcNow);
            AtomicFile.WriteAllText(_path, JsonSerializer.Serialize(payload));
            return true;
        }
        catch (Exception ex)
        {
            // Only the exception type and HResult are logged, not the message or the stack.
            Log.Warning("[CanvasTutorial] 단계 저장 실패 phase={Phase} code={Kind} hr=0x{HResult:X8} — 재시작 시 이전 단계",
                Phase.ToString(), ex.GetType().Name, ex.HResult);
            return false;
        }
    }

    sealed record PersistedState(
        string Phase,
        bool HasShownNetworkIntro,
        bool HasRequestedOrgSuggestion,
        DateTime LastUpdatedAt);
}
