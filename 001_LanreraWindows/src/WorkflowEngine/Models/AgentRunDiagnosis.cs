namespace Lanrera.Windows.WorkflowEngine.Models;

/// <summary>
/// 에이전트(LLM) 실행 진단. 챗 탭 턴이 끝나면서 *왜* 그렇게 끝났는지를 도구별 결과 단서와 함께 담는다.
/// </summary>
public sealed class AgentRunDiagnosis
{
    /// <summary>실행이 끝난 이유. 카드 제목·아이콘·다음 행동 문장을 이 값 하나로 결정한다.</summary>
    public enum StopReason
    {
        /// <summary>
        /// Only Completed hides the card; every other value shows it.
        /// </summary>
        Completed,         // 정상 완료
        Degraded,          // 완료는 했지만 검증 경고가 있다
        TruncatedOutput,   // 모델 출력 토큰 한도로 끊김
        BudgetExceeded,    // 입력 예산 초과로 호출을 끊음
        ContextOverflow,   // 입력이 모델 한도를 넘음
        ToolFailure,       // 도구 실패
        MaxIterations,     // 반복 예산 소진
        Network,           // 그 밖의 호출 오류
        Cancelled
    }

    public StopReason Reason { get; init; }

    /// <summary>실제로 돈 반복 수.</summary>
    public int IterationsUsed { get; init; }

    /// <summary>예산.</summary>
    public int MaxIterations { get; init; }

    public int ElapsedMs { get; init; }

    public int? MailsScanned { get; init; }

    /// <summary>정상 완료가 아닌 턴에만 카드를 보인다.</summary>
    public bool ShowsCard => Reason != StopReason.Completed;

    /// <summary>사용자에게 보여줄 한 줄 사유 키 — 화면 쪽에서 현재 언어로 옮긴다.</summary>
    public string ReasonKey => Reason switch
    {
        StopReason.Completed => "wf.diag.reason.completed",
        StopReason.Degraded => "wf.diag.reason.degraded",
        StopReason.TruncatedOutput => "wf.diag.reason.truncated",
        StopReason.BudgetExceeded => "wf.diag.reason.budget",
        StopReason.ContextOverflow => "wf.diag.reason.context",
        StopReason.ToolFailure => "wf.diag.reason.toolFailure",
        StopReason.MaxIterations => "wf.diag.reason.maxIter",
        StopReason.Network => "wf.diag.reason.network",
        StopReason.Cancelled => "wf.diag.reason.cancelled",
        _ => "wf.diag.reason.completed"
    };

    /// <summary>워크플로우 빌드 도구.</summary>
    private static readonly HashSet<string> WorkflowBuildTools = new()
    {
        "finalize_workflow", "connect_workflow_nodes", "add_workflow_node_config",
        "modify_workflow", "create_workflow_skeleton", "diagnose_workflow",
        "toggle_workflow", "insert_node_between", "add_workflow_node", "remove_workflow_node",
        "disconnect_workflow_nodes", "attach_trigger_to_node", "configure_data_sheet_file"
    };

    /// <summary>워크플로우 빌드 도구 턴. 실패·잘린 단계가 있으면 그 도구들로, 없으면 전체 단계로 판정한다.</summary>
    public bool IsWorkflowBuildTrace
    {
        // Failed or truncated steps take priority: if any exist, only they decide, so a build tool
        // that succeeded beside a failed mail search does not count.
        get
        {
            // Status is matched as raw strings, so callers must write exactly "failed" or
            // "truncated".
            var badTools = Steps.Where(s => s.Status is "failed" or "truncated").Select(s => s.Tool).ToList();
            if (badTools.Count > 0)
                return badTools.Any(WorkflowBuildTools.Contains);
            // With no bad steps, any build tool in the turn marks it a build trace; an empty Steps
            // gives false.
            return Steps.Any(s => WorkflowBuildTools.Contains(s.Tool));
        }
    }

    /// <summary>스텝에 메일 검색 결과 수가 실린 턴.</summary>
    public bool IsMailSearchTrace => Steps.Any(s => s.MailMatched != null);

    /// <summary>권장 다음 행동 키(GetString 함수로 옮겨진다).</summary>
    public string AdviceKey => Reason switch
    {
        StopReason.Completed or StopReason.Cancelled => "wf.diag.advice.none",
        // 재시도는 일시적 고장(통신 끊김·도구 오류)만 해결한다.
        StopReason.ToolFailure or StopReason.Network => IsWorkflowBuildTrace ? "wf.diag.advice.workflowFix" : "wf.diag.advice.retry",
        _ => IsWorkflowBuildTrace ? "wf.diag.advice.workflowFix"
            : IsMailSearchTrace ? "wf.diag.advice.narrow"
            : "wf.diag.advice.checkStep"
    };

    /// <summary>단계별 진단 — 도구별 결과 단서(무엇을 했고, 어디서 끝났는지).</summary>
    public IReadOnlyList<Step> Steps { get; init; } = Array.Empty<Step>();

    /// <summary>
    /// Matched and Returned stay null when a tool reports no counts; ReasonArgs fill the
    /// placeholders of ReasonKey in order.
    /// </summary>
    public sealed record Step(
        int Iteration,
        string Tool,
        string Status,
        int? Matched = null,
        int? Returned = null,
        string? Reason = null,

        // 사용자 노출 진단 사유의 번들 키 — 표시 시점에 GetString 으로 옮겨진다.
        string? ReasonKey = null,

        // search_mails 결과에서 파싱한 메일 수.
        int? MailMatched = null,

        // ReasonKey 번들 문자열에 치환하는 인자.
        IReadOnlyList<string>? ReasonArgs = null);
}
