/*
 * Answers, from the auth flow phase and the canvas tutorial phase, whether onboarding is still
 * running and which UI actions are allowed. While auth is incomplete, only OpenSettings is
 * allowed. During the tutorial, Settings plus one phase-specific entry point is allowed; otherwise
 * all five actions are. Any exception while reading the phases falls back to the permissive
 * answer: not in progress, and every action allowed.
 */
using System.Collections.Generic;
using Lanrera.Windows.NetworkCanvas;

namespace Lanrera.Windows.Manager.Auth;

/// <summary>진행 중인 액션 키드를 제어하는 정책 계층.</summary>
public static class FlowGate
{
    /// <summary>인증 또는 튜토리얼 흐름이 아직 진행 중인지 반환.</summary>
    public static bool IsInProgress
    {
        get
        {
            try
            {
                // Either phase being incomplete counts as in progress.
                return AuthFlowManager.Shared.CurrentPhase != AuthPhase.Completed
                    || CanvasTutorialStateManager.Shared.Phase != CanvasTutorialPhase.Completed;
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>현재 인증·튜토리얼 단계에서 허용되는 UI 액션 집합.</summary>
    public static IReadOnlySet<TutorialUIAction> CurrentAllowedActions
    {
        get
        {
            try
            {
                if (AuthFlowManager.Shared.CurrentPhase != AuthPhase.Completed)
                    return new HashSet<TutorialUIAction> { TutorialUIAction.OpenSettings };
                var phase = CanvasTutorialStateManager.Shared.Phase;
                if (phase != CanvasTutorialPhase.Completed)
                    return AllowedForTutorial(phase);
            }
            catch { }
            // Reached when both phases are Completed, or when reading them threw.
            return AllActions();
        }
    }

    /// <summary>현재 인증 단계와 튜토리얼 단계를 조합한 정책 설명 문자열.</summary>
    public static string CurrentPhaseDescription
    {
        get
        {
            try
            {
                var auth = AuthFlowManager.Shared.CurrentPhase;
                var tutorial = CanvasTutorialStateManager.Shared.Phase;
                return $"auth={auth} tutorial={tutorial}";
            }
            catch
            {
                return "auth=? tutorial=?";
            }
        }
    }

    private static IReadOnlySet<TutorialUIAction> AllowedForTutorial(CanvasTutorialPhase phase)
    {
        // 현재 단계에 따라 노출해야 할 진입점만 STRICT 허용.
        if (phase.ToString() == "AgentIntro")
            return new HashSet<TutorialUIAction> { TutorialUIAction.OpenSettings, TutorialUIAction.OpenAgent };
        // Every tutorial phase other than AgentIntro gets Network. The phase is matched by its
        // name text, not by enum value.
        return new HashSet<TutorialUIAction> { TutorialUIAction.OpenSettings, TutorialUIAction.OpenNetwork };
    }

    /// <summary>
    /// Returns a fresh set on each call.
    /// </summary>
    private static IReadOnlySet<TutorialUIAction> AllActions()
        => new HashSet<TutorialUIAction>
        {
            TutorialUIAction.OpenMainUI,
            TutorialUIAction.OpenSettings,
            TutorialUIAction.OpenNetwork,
            TutorialUIAction.OpenAgent,
            TutorialUIAction.OpenOther,
        };
}
