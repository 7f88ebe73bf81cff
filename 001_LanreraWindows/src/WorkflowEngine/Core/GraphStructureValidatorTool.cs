/*
 * Checks a workflow graph's structure before it runs and returns a list of warnings and errors.
 * Validate runs a fixed series of independent checks over workflow.Nodes and workflow.Connections
 * and appends to one list. Some checks walk connections backward from a node to the nodes that
 * have no input, to find a path from a trigger that skips a required step. The row-loop checks
 * walk forward from loop and fork nodes instead. Messages come from the localizer, which falls
 * back to built-in text. The public HasTrigger, HasEnd, CanAdd and CanDelete helpers use the same
 * category rules to guard editing.
 */
using System.Linq;
using Lanrera.Windows.WorkflowEngine.Config;

namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// 워크플로우 그래프의 정적 구조 검사기.
/// 트리거/종료/고립 노드, 바인딩 데이터베이스의 포트 연결, 종료로 이어지지 않는 갈래,
/// 요약·작성·필터 선행 조건, 행 반복 루프의 배치를 검사해 문제 목록을 돌려준다.
/// </summary>
public static class GraphStructureValidatorTool
{
    /// <summary>현재 활성 언어의 사용자용 라벨 문자열. 번역이 없으면 fallback을 쓴다.</summary>
    private static string L(string key, string fallback)
        => (Lanrera.Windows.Views.Workflow.SettingsPanels.WorkflowLocalizer.L(key)
            is { Length: > 0 } v && v != key) ? v : fallback;

    /// <summary>
    /// 워크플로우의 구조 규칙을 검사해 발견된 문제 목록을 반환한다.
    /// </summary>
    public static System.Collections.Generic.List<ValidationIssue> Validate(WorkflowDefinition workflow)
    {
        // Issues are added in the order of the sections below, so callers see structure errors
        // first and row-loop errors last. An empty list means no rule fired.
        var issues = new System.Collections.Generic.List<ValidationIssue>();

        // This is stored because the action-node check further down also needs it.
        var hasTrigger = HasTrigger(workflow.Nodes);
        if (!hasTrigger)
            issues.Add(StructIssue(L("wf.validation.structure.needsTrigger",
                "트리거 노드가 없습니다. 워크플로우의 시작점을 추가하세요.")));
        // A missing end node is allowed when some ActionDataSheet has no outgoing connection,
        // because that sheet ends the flow. For example, trigger → compose → data sheet with
        // nothing after it raises no needsEnd issue. StructIssue always uses Error severity.
        if (!HasEnd(workflow.Nodes) &&
            !workflow.Nodes.Any(node => node.NodeType == WorkflowNodeType.ActionDataSheet &&
                                        !workflow.Connections.Any(c => c.FromNodeId == node.Id)))
        {
            // StructIssue leaves NodeId empty, so this issue is not tied to any node.
            issues.Add(StructIssue(L("wf.validation.structure.needsEnd",
                "종료 노드가 없습니다. 워크플로우의 끝을 추가하세요.")));
        }

        // 고립 노드
        foreach (var node in workflow.Nodes)
        {
            // Trigger nodes start the graph, so having no input is normal for them.
            if (node.NodeType.Category() == WorkflowNodeCategory.Trigger) continue;
            var isIsolatedBindingSheet = node.NodeType == WorkflowNodeType.ActionBindingDataSheet;
            // Every ActionBindingDataSheet is skipped here. The attach-port check below covers
            // these nodes instead.
            if (isIsolatedBindingSheet) continue;
            // 바인딩 연결로 호스트 노드에 부착된 데이터베이스는 입력 연결이 없어도 고립이 아니다.
            if (node.NodeType == WorkflowNodeType.ActionDataSheet
                && node.HasOutgoingBindingConnection(workflow.Connections))
                continue;

            // 시작 캘린더는 입력 연결 대신 「몇 분 전」 선택으로 시작한다 —
            //   선택된 값이 없으면 일정으로 시작하지 않으므로 경고한다.
            if (TriggerAttachTool.IsCalendarStart(workflow.Nodes, node))
            {
                // A calendar start node is judged by its lead-minute list, not by its inputs. Both
                // a null list and an empty list raise the warning.
                var leadCheck = node.Config.CalendarTriggerLeadMinutes;
                if ((leadCheck is null || leadCheck.Count <= 0))
                    issues.Add(NodeIssue(
                        node,
                        ValidationIssue.SeverityLevel.Warning,
                        L("wf.validation.structure.calendarStartNoLead",
                            "시작 캘린더에 「몇 분 전」이 하나도 없어 일정으로 시작하지 않습니다. 카드에서 1분 · 10분 · 1시간 중 하나 이상을 고르세요.")));
                // Skipping here means a calendar start node never gets the isolated-node error,
                // even when nothing connects into it.
                continue;
            }

            // Only incoming connections count here. A node that has outgoing connections but
            // nothing coming in is still reported as isolated.
            var hasInput = workflow.Connections.Any(c => c.ToNodeId == node.Id);
            if (!hasInput)
                issues.Add(NodeIssue(node, ValidationIssue.SeverityLevel.Error,
                    L("wf.validation.structure.isolatedNode",
                      "이 노드는 어디에도 연결되지 않았습니다. 이전 노드에서 연결하세요.")));
        }

        // 작업 노드 요구사항
        var actionTypes = new System.Collections.Generic.HashSet<WorkflowNodeType>
        {
            WorkflowNodeType.ActionComposeMail,
            WorkflowNodeType.ActionMailEdit,
            WorkflowNodeType.ActionMailClassify,
            WorkflowNodeType.ActionAttachment,
            WorkflowNodeType.ActionCalendar,
            WorkflowNodeType.ActionCalendarPropose,
            WorkflowNodeType.ActionAPIRequest,
            WorkflowNodeType.ActionDocument,
            WorkflowNodeType.ActionDataSheet,
            WorkflowNodeType.ActionLoopDataSheet,
            WorkflowNodeType.ActionBindingDataSheet,
            WorkflowNodeType.ActionBulkMail,
            WorkflowNodeType.ActionWebCrawl,
            WorkflowNodeType.ActionMailQuery,
            WorkflowNodeType.ActionFile,
        };

        // 캘린더 노드(ActionCalendar)는 일정 생성 모드일 때만 작업으로 친다.
        if (!workflow.Nodes.Any(node => actionTypes.Contains(node.NodeType) &&
                                        (node.NodeType != WorkflowNodeType.ActionCalendar ||
                                         node.Config.CalendarActionType.GetValueOrDefault() == CalendarActionType.CreateEvent))
            && hasTrigger)
        {
            // This runs only when a trigger exists and no node counts as real work. It picks the
            // calendar-specific message when a calendar node in a non-create mode is present. A
            // null CalendarActionType takes the enum's default value here, as in the predicate
            // above.
            var calendarLookupOnly = workflow.Nodes.Any(n => n.NodeType == WorkflowNodeType.ActionCalendar && n.Config.CalendarActionType.GetValueOrDefault() != CalendarActionType.CreateEvent);
            var msg = calendarLookupOnly
                ? L("wf.validation.structure.calendarCannotRunAlone",
                    "'일정 제안' 노드의 조회 모드(가용시간 확인, 혼잡도 기반 스케줄)는 단독으로 실행할 수 없습니다. 메일 작성 등 실제 작업을 수행하는 노드를 추가하세요.")
                : L("wf.validation.structure.needsActionNode",
                    "워크플로우에 실제 작업을 수행하는 노드가 필요합니다. 메일 작성, 메일 편집, 첨부파일 저장, 일정 제안/일정 생성, API 연동, 문서 생성, 데이터베이스 중 하나 이상을 추가하세요.");
            // This is a workflow-level Error and is not attached to any node.
            issues.Add(StructIssue(msg));
        }

        // 바인딩 데이터베이스는 호스트 노드의 상단 보조 포트로 나가는 attach(toInputIndex=1) 연결이 반드시 필요하다.
        foreach (var node in workflow.Nodes.Where(n => n.IsBindingDataSheet))
        {
            // An attach connection leaves output 1 of the sheet and enters input 1 of the host.
            // Any other outgoing connection is counted in mainPortCount below.
            var hasAttach = workflow.Connections.Count(c =>
                c.FromNodeId == node.Id && c.FromOutputIndex == 1 && c.ToInputIndex == 1) > 0;

            // attach 규약을 따르지 않는(메인 포트 등) 나가는 연결 수
            int mainPortCount = workflow.Connections.Count(c =>
                c.FromNodeId == node.Id && (c.FromOutputIndex != 1 || c.ToInputIndex != 1));

            // Example: a sheet whose only link goes from 0 to 0 has hasAttach false and
            // mainPortCount 1, so it gets the malformed-port error. A sheet with no links gets the
            // must-connect error. A sheet with an attach link plus extra main links gets no error.
            if (!hasAttach && mainPortCount > 0)
            {
                issues.Add(NodeIssue(node, ValidationIssue.SeverityLevel.Error,
                    L("wf.validation.structure.bindingDbMalformedPort",
                        "이 바인딩 데이터베이스는 호스트 액션 노드의 '상단 보조 입력 포트(toInputIndex=1)'에만 연결할 수 있습니다. 현재 연결은 일반 메인 포트를 사용하고 있어 무효입니다. 일반 선형 연결이 필요하다면 노드 타입을 action_data_sheet 로 바꾸세요.")));
            }
            else if (!hasAttach)
            {
                issues.Add(NodeIssue(node, ValidationIssue.SeverityLevel.Error,
                    L("wf.validation.structure.bindingDbMustConnect",
                      "이 데이터베이스 노드가 아무 노드에도 연결되지 않았습니다. 호스트 액션(메일 작성, 문서 생성 등)의 상단 보조 입력 포트에 attach 하세요.")));
            }
        }

        // 연결 없는 말단
        foreach (var node in workflow.Nodes)
        {
            // Nodes whose type has no outputs (OutputCount 0) are never flagged below, because the
            // check requires OutputCount > 0.
            if (node.NodeType.Category() == WorkflowNodeCategory.End) continue;
            // 데이터베이스는 분기의 끝이 아니라 액션에 부착되는 보조 입력(attach)이므로 분기 종료 검사에서 제외
            if (node.IsDataSheetFamily) continue;
            // 병렬 트리거 부가 블록은 메인 분기의 끝이 아니라 부착(attach)되는 시작 노드다
            if (node.IsParasiticTrigger) continue;
            // Any outgoing connection counts, whatever its port, so this check does not look at
            // each output separately.
            var hasOutgoing = workflow.Connections.Any(c => c.FromNodeId == node.Id);
            if (!hasOutgoing && node.NodeType.OutputCount() > 0)
            {
                issues.Add(NodeIssue(node, ValidationIssue.SeverityLevel.Warning,
                    L("wf.validation.structure.danglingOutput",
                        "이 노드 이후 연결이 없습니다. 종료 노드(또는 데이터베이스)까지 연결하세요.")));
            }
        }

        // 나가는 연결은 있지만 일부 갈래(출력)가 종료로 이어지지 않는 노드는 경고한다.
        foreach (var node in BranchTerminationTool.UnterminatedLeaves(workflow))
        {
            // Leaves with no outgoing connection at all are dropped here. Those nodes already get
            // the danglingOutput warning above, and this avoids reporting them twice.
            if (workflow.Connections.Any(c => c.FromNodeId == node.Id))
            {
                issues.Add(NodeIssue(node, ValidationIssue.SeverityLevel.Warning,
                    L("wf.validation.structure.unterminatedBranch",
                        "이 노드의 일부 갈래(출력)가 종료 노드로 이어지지 않습니다. 모든 갈래를 종료 노드(또는 데이터베이스)로 연결하세요.")));
            }
        }

        // 앞 단계의 콘텐츠 소스(요약 등)에 의존하는 노드
        if (workflow.Nodes.Any(n => WorkflowNodeTypeExtensions.SummaryDependentNodeTypes.Contains(n.NodeType)))
        {
            // The id index is built only when a summary-dependent node exists. Duplicate ids keep
            // the first node.
            var nodeById = BuildNodeIndex(workflow);
            foreach (var node in workflow.Nodes.Where(n =>
                WorkflowNodeTypeExtensions.SummaryDependentNodeTypes.Contains(n.NodeType)))
            {
                // 시작 캘린더는 메일 요약 선행을 요구하지 않는다.
                if (TriggerAttachTool.IsCalendarStart(workflow.Nodes, node))
                    continue;

                // Which node types count as a content source depends on the dependent node's own
                // type. LacksSummaryUpstream returns true when at least one path from a trigger
                // reaches the node without passing any of them.
                var sources = WorkflowNodeTypeExtensions.ContentSourceNodeTypes(node.NodeType);
                if (!LacksSummaryUpstream(node.Id, workflow, nodeById, sources))
                    continue;

                // 문서: 요약 전용 문구 대신, 웹 검색이나 메일 수집 등 다른 생성원도 안내하는 문구를 사용한다.
                issues.Add(node.NodeType == WorkflowNodeType.ActionDocument
                    ? NodeIssue(node, ValidationIssue.SeverityLevel.Error,
                        L("wf.validation.structure.documentContentSourceRequired",
                          "이 노드는 메일 본문을 직접 읽지 않고 앞 단계 노드의 결과를 사용합니다. 앞 단계에 '메일 요약', '웹 서치', '메일 수집', '메일 작성', '메일 편집' 중 하나를 연결해, 이 노드로 가는 모든 경로가 그 노드를 거치도록 하세요."))
                    : NodeIssue(node, ValidationIssue.SeverityLevel.Error,
                        L("wf.validation.structure.summaryUpstreamRequired",
                          "이 노드는 메일 본문을 직접 읽지 않고 '메일 요약(Mail Summary)' 노드의 결과를 사용합니다. 앞 단계에 메일 요약 노드를 추가해 이 노드로 가는 모든 경로가 요약 노드를 거치도록 연결하세요.")));
            }
        }

        // 메일 발송 노드로 가는 모든 경로에는 메일 작성 노드가 있어야 한다
        if (workflow.Nodes.Any(n => n.NodeType == WorkflowNodeType.ActionBulkMail))
        {
            // The compose requirement is per node: each send node is walked separately, and each
            // one that fails gets its own Error.
            var nodeById = BuildNodeIndex(workflow);
            foreach (var node in workflow.Nodes.Where(n => n.NodeType == WorkflowNodeType.ActionBulkMail))
            {
                // Example: trigger → compose → send plus trigger → send. The walk skips compose,
                // reaches the trigger on the second link, and returns true, so an issue is added.
                if (!LacksComposeUpstream(node.Id, workflow, nodeById)) continue;
                // This looks for a summary node anywhere in the workflow, not only on the path. It
                // only changes the wording of the message.
                var hasSummary = workflow.Nodes.Any(n => n.NodeType == WorkflowNodeType.ActionMailSummary);
                var msg = "The mail send node requires a 'compose mail' node on every path to it. "
                        + "'edit mail' only rewrites a body and cannot be sent by itself — put its "
                        + "edited body into the compose mail body instead. "
                        + (hasSummary ? "This workflow already has a 'mail summary' node, but a summary does NOT satisfy the send requirement — 'mail summary' and 'compose mail' are separate requirements. " : "")
                        + "If a path to the send node bypasses compose, DISCONNECT that edge "
                        + "(disconnect_workflow_nodes) and reconnect the send node so it comes after a "
                        + "compose node — do not merely add another edge.";
                // The message is plain English, not localized. This overload stores the message
                // key so callers can still identify the rule.
                issues.Add(NodeIssue(node, ValidationIssue.SeverityLevel.Error, msg, "wf.validation.structure.composeUpstreamRequired"));
            }
        }


        // 스팸 액션 → 보수적인 앞단 필터 필수
        var spamNodes = workflow.Nodes.Where(n =>
            n.NodeType == WorkflowNodeType.ActionMailClassify &&
            n.Config.MailEditActions?.Any(a => a.Type == MailEditActionType.MarkSpam) == true).ToList();
        // A classify node whose MailEditActions is null is not included, because null never equals
        // true in the filter above.
        if (spamNodes.Count > 0)
        {
            // Each spam node is checked for a path from a trigger that misses every
            // high-confidence filter.
            var nodeById = BuildNodeIndex(workflow);
            foreach (var node in spamNodes)
            {
                if (!LacksHighConfidenceFilterUpstream(node.Id, workflow, nodeById)) continue;
                issues.Add(NodeIssue(node, ValidationIssue.SeverityLevel.Error,
                    L("wf.validation.structure.spamFilterConfidenceRequired",
                      "스팸 액션(mark_spam)은 앞단에 높은 확신 조건이 없으면 너무 공격적입니다. 이 노드로 가는 모든 경로는 발신자(sender_email / sender_domain) 또는 제목의 광고 라벨(예: 제목에 \"(광고)\" 포함)에 매칭하는 필터(IF) 노드를 거쳐야 합니다. 중요한 메일을 스팸으로 잘못 분류하면 복구가 어렵기 때문에(스팸은 자동 삭제될 수 있음) 내용 전용·AI 전용 필터는 허용되지 않습니다.")));
            }
        }

        // 트리거 노드와 그 이후 단계 간의 의미적 불일치
        if (workflow.Nodes.Any(n => n.NodeType == WorkflowNodeType.TriggerManual))
        {
            // If a manual trigger exists anywhere, every summary node is warned, whichever path it
            // is on.
            foreach (var node in workflow.Nodes.Where(n => n.NodeType == WorkflowNodeType.ActionMailSummary))
            {
                issues.Add(NodeIssue(node, ValidationIssue.SeverityLevel.Warning,
                    L("wf.validation.structure.manualSummaryMismatch", "'메일 요약' 노드는 트리거 메일 1통을 요약하는데, 수동 실행 트리거는 '1회 실행' 전용이라 트리거 메일이 없어 요약이 빈 입력이 됩니다. 기존 메일을 다루려면 앞에 '메일 수집' 같은 소스 노드를 연결하세요 (예: 수동 실행 → 메일 수집 → 문서).")));
            }
        }

        // 메일 집계는 '메일 수집'이 만든 행을 입력으로 받으므로, 수집 노드가 없으면 집계가 항상 비어 있다.
        if (workflow.Nodes.Any(n => n.NodeType == WorkflowNodeType.ActionMailAggregate))
        {
            // A mail query node anywhere in the workflow satisfies this check. Its position
            // relative to the aggregate node is not checked.
            var hasMailQuery = workflow.Nodes.Any(n => n.NodeType == WorkflowNodeType.ActionMailQuery);
            if (!hasMailQuery)
            {
                foreach (var node in workflow.Nodes.Where(n => n.NodeType == WorkflowNodeType.ActionMailAggregate))
                {
                    issues.Add(NodeIssue(node, ValidationIssue.SeverityLevel.Warning,
                        L("wf.validation.structure.aggregateNeedsMailQuery", "'메일 집계' 노드는 '메일 수집' 노드가 만든 행을 입력으로 받는데, 이 워크플로에는 메일 수집 노드가 없어 집계가 항상 빈 표가 됩니다. 앞 단계에 '메일 수집' 노드를 추가하세요.")));
                }
            }
        }

        // 일정 제안 노드는 일정을 직접 만들지 않으므로 뒤에 일정 생성 노드가 있어야 한다.
        // 가용시간 확인 모드와 시작 캘린더는 제외한다.
        foreach (var node in workflow.Nodes.Where(n => n.NodeType == WorkflowNodeType.ActionCalendar))
        {
            // Calendar start nodes and availability-check mode are skipped. Every other mode,
            // including a null action type, needs the downstream node.
            if (TriggerAttachTool.IsCalendarStart(workflow.Nodes, node)) continue;
            if (node.Config.CalendarActionType.GetValueOrDefault() == CalendarActionType.CheckAvailability)
                continue;
            // The warning is not raised when GraphTraversalTool.HasDownstream finds an
            // ActionCalendarPropose node after this node.
            if (GraphTraversalTool.HasDownstream(WorkflowNodeType.ActionCalendarPropose, node, workflow))
                continue;
            issues.Add(NodeIssue(node, ValidationIssue.SeverityLevel.Warning,
                L("wf.validation.structure.calendarCommitRequired",
                  "'일정 제안' 노드는 일정을 직접 만들지 않고, 어떤 일정을 만들지 제안만 합니다. 실제로 캘린더에 등록하려면 뒤에 '일정 생성' 노드를 연결하세요.")));
        }

        // 행 반복 루프의 본문(루프 노드 뒤 종료 노드까지)에는 승인 노드를 둘 수 없다.
        // 본문은 행마다 다시 실행되므로 승인이 첫 행에서 전체 실행을 멈추게 된다.
        foreach (var node in ApprovalsInsideRowLoops(workflow))
        {
            // These messages are English text paired with a message key. An approval that sits in
            // the bodies of two loops is reported only once.
            issues.Add(NodeIssue(node, ValidationIssue.SeverityLevel.Error,
                "User approval can't be used inside a row-by-row loop. Everything after the loop node up to the end node runs again for each row, so an approval would pause the whole run at the first row. Move the approval node before the loop node, or remove it.",
                "wf.validation.structure.approvalInRowLoop"));
        }

        // 행 반복 루프는 분기(병렬 경로) 안에 둘 수 없다. 루프를 갈래가 합류하는 노드 뒤로 옮기거나
        // 분기 없이 한 줄로 연결해야 한다.
        foreach (var node in RowLoopsInsideBranches(workflow))
        {
            // Each loop is reported once, even when it lies inside several branches.
            issues.Add(NodeIssue(node, ValidationIssue.SeverityLevel.Error,
                "A row-by-row loop doesn't run inside a branch (parallel paths). Move the loop node after the node where the branches join, or connect the steps in a single line without branching.",
                "wf.validation.structure.rowLoopInBranch"));
        }

        // The caller owns the returned list. Nothing is cached between calls.
        return issues;
    }

    // ═══════════════════════════════════════════
    // 행 반복 루프 검사
    // ═══════════════════════════════════════════

    /// <summary>
    /// 노드가 행 반복 루프로 실행되는지 여부:
    /// 루프 역할의 데이터시트, 또는 행마다 반복이 켜진 조회 역할 데이터시트가 읽기 모드로 해석되는 경우.
    /// </summary>
    internal static bool CanEmitRowLoop(WorkflowNode node, WorkflowDefinition workflow)
    {
        // Only the two data-sheet node types can act as row loops. Every other node type returns
        // false.
        if (node.NodeType != WorkflowNodeType.ActionDataSheet
            && node.NodeType != WorkflowNodeType.ActionLoopDataSheet) return false;
        // The Loop role always loops. The Standard role loops only when for-each-row is true and
        // its resolved mode is Read. Any other role, or a for-each-row value that is null or
        // false, gives false.
        switch (node.ResolvedDataSheetRole.GetValueOrDefault())
        {
            case DataSheetNodeRole.Loop:
                return true;
            case DataSheetNodeRole.Standard when node.Config.DataSheetForEachRow == true:
                // wired means something feeds the sheet's input 1. hasDownstream means something
                // leaves its output 1. Together with the legacy action, they decide the mode when
                // DataSheetMode is not set explicitly.
                var wired = workflow.Connections.Any(c => c.ToNodeId == node.Id && c.ToInputIndex == 1);
                var hasDownstream = workflow.Connections.Any(c => c.FromNodeId == node.Id && c.FromOutputIndex == 1);
                return SheetModeTool.ResolveMode(node.Config.DataSheetMode, wired, hasDownstream, SheetModeTool.LegacyMode(node.Config.DataSheetAction)) == DataSheetMode.Read;
            default:
                return false;
        }
    }

    /// <summary>행 반복 루프의 본문 체인 위에 있는 승인 노드.</summary>
    private static System.Collections.Generic.List<WorkflowNode> ApprovalsInsideRowLoops(WorkflowDefinition workflow)
    {
        // Returning early when there is no approval node avoids building the index and walking
        // every loop.
        var result = new System.Collections.Generic.List<WorkflowNode>();
        if (!workflow.Nodes.Any(n => n.NodeType == WorkflowNodeType.ActionHumanApproval))
            return result;

        var nodeById = BuildNodeIndex(workflow);
        var seen = new System.Collections.Generic.HashSet<string>();
        // The seen set stops an approval that lies in the bodies of two loops from being added
        // twice.
        foreach (var loop in workflow.Nodes.Where(n => CanEmitRowLoop(n, workflow)))
        {
            foreach (var body in LoopBodyChain(loop, workflow, nodeById))
                if (body.NodeType == WorkflowNodeType.ActionHumanApproval && seen.Add(body.Id))
                    result.Add(body);
        }
        return result;
    }

    /// <summary>한 루프의 "본문" — 루프 출력(0)에서 다음 경로를 따라 끝(End)까지의 체인.</summary>
    private static System.Collections.Generic.List<WorkflowNode> LoopBodyChain(
        WorkflowNode loop,
        WorkflowDefinition workflow,
        System.Collections.Generic.IReadOnlyDictionary<string, WorkflowNode> nodeById)
    {
        // Next follows only the first connection from output 0, in Connections order, so other
        // branches are not part of the body. It returns null when the target id is not a known
        // node.
        WorkflowNode? Next(string id)
        {
            var connection = workflow.Connections.FirstOrDefault(c => c.FromNodeId == id && c.FromOutputIndex == 0);
            return connection is not null && nodeById.TryGetValue(connection.ToNodeId, out var n) ? n : null;
        }

        var body = new System.Collections.Generic.List<WorkflowNode>();
        // The visited set starts with the loop's own id, so a cycle back to the loop ends the walk
        // instead of repeating forever.
        var visited = new System.Collections.Generic.HashSet<string> { loop.Id };
        // The walk stops at a missing next node, at a node already visited, or at an End node
        // (below).
        for (var n = Next(loop.Id); n is not null && visited.Add(n.Id); n = Next(n.Id))
        {
            // The End node itself is not part of the body. Example: loop → A → approval → end
            // gives the body [A, approval].
            if (n.NodeType.Category() == WorkflowNodeCategory.End) break;
            body.Add(n);
        }
        return body;
    }

    /// <summary>
    /// 분기 안에 있는 행 반복 루프를 찾는다 — 같은 출력 포트에서 2개 이상의 연결('갈래')이 나가는
    /// 노드마다, 각 갈래를 따라가며 합류 노드에 닿기 전에 만나는 행 반복 루프를 모은다.
    /// </summary>
    private static System.Collections.Generic.List<WorkflowNode> RowLoopsInsideBranches(WorkflowDefinition workflow)
    {
        // Returning early when no node can loop avoids grouping every node's connections.
        var result = new System.Collections.Generic.List<WorkflowNode>();
        if (!workflow.Nodes.Any(n => CanEmitRowLoop(n, workflow))) return result;

        var nodeById = BuildNodeIndex(workflow);
        var seen = new System.Collections.Generic.HashSet<string>();

        foreach (var source in workflow.Nodes)
        {
            // Attach links into input 1 are ignored, and connections are grouped by output port. A
            // branch is two or more links leaving the same port.
            var groups = workflow.Connections.Where(c => c.FromNodeId == source.Id && c.ToInputIndex != 1).GroupBy(c => c.FromOutputIndex);
            foreach (var group in groups)
            {
                var starts = group.Select(c => nodeById.GetValueOrDefault(c.ToNodeId)).OfType<WorkflowNode>().ToList();
                if (starts.Count < 2) continue; // 직선 연결 — 하나의 흐름
                // The join nodes are computed once per fork. The depth-first walk below stops at
                // them, because after a join the flow runs as one path again.
                var fanIn = FanInNodes(starts, workflow);

                foreach (var start in starts)
                {
                    var visited = new System.Collections.Generic.HashSet<string>();
                    // Despite its name, this is a stack, so each branch is walked depth-first. The
                    // visited set is fresh for each start node.
                    var queue = new System.Collections.Generic.Stack<WorkflowNode>();
                    queue.Push(start);
                    while (queue.Count > 0)
                    {
                        var node = queue.Pop();
                        if (!visited.Add(node.Id)) continue;
                        // Example: A sends output 0 to B and C, both go to M (WaitAll), and M goes
                        // to the loop. M is a join, so the walk stops there and the loop is not
                        // reported. If B went to the loop directly, the loop would be reported.
                        if (fanIn.Contains(node.Id) && WaitsForAll(node)) continue; // 합류 노드 이후는 선형 구간
                        // A loop found in a branch is recorded, and the walk does not continue
                        // past it.
                        if (CanEmitRowLoop(node, workflow))
                        {
                            if (seen.Add(node.Id)) result.Add(node);
                            continue;
                        }
                        foreach (var c in workflow.Connections.Where(c => c.FromNodeId == node.Id && c.ToInputIndex != 1))
                            if (nodeById.TryGetValue(c.ToNodeId, out var next)) queue.Push(next);
                    }
                }
            }
        }
        return result;
    }

    /// <summary>
    /// 여러 갈래가 만나는 합류 노드 집합 — 2개 이상의 갈래에서 도달할 수 있고 모든 입력을 기다리며,
    /// 다른 합류 노드의 하류에 있지 않은 노드.
    /// </summary>
    private static System.Collections.Generic.HashSet<string> FanInNodes(
        System.Collections.Generic.IReadOnlyList<WorkflowNode> starts,
        WorkflowDefinition workflow)
    {
        // reachBy counts how many distinct start nodes reach each id. Each start gets its own
        // visited set, so a node counts at most once per start. This walk follows every
        // connection, including attach links.
        var reachBy = new System.Collections.Generic.Dictionary<string, int>();
        foreach (var start in starts)
        {
            var visited = new System.Collections.Generic.HashSet<string>();
            var queue = new System.Collections.Generic.Queue<string>();
            queue.Enqueue(start.Id);
            while (queue.Count > 0)
            {
                var current = queue.Dequeue();
                if (!visited.Add(current)) continue;
                reachBy[current] = reachBy.GetValueOrDefault(current) + 1;
                foreach (var c in workflow.Connections.Where(c => c.FromNodeId == current))
                    queue.Enqueue(c.ToNodeId);
            }
        }
        // Only ids reached from at least two starts can be join points.
        var candidates = new System.Collections.Generic.HashSet<string>(
            reachBy.Where(kv => kv.Value >= 2).Select(kv => kv.Key));

        // 모든 입력을 기다리는 후보만 합류 지점으로 남기고, 그중 다른 합류 지점의 하류에 있는 것은 제외한다.
        var waits = new System.Collections.Generic.HashSet<string>(
            candidates.Where(id =>
            {
                var node = workflow.Nodes.FirstOrDefault(n => n.Id == id);
                // An id that matches no node in Nodes is kept as a candidate.
                return node is null || WaitsForAll(node);
            }));
        // Only the first join on each route is kept: a candidate is dropped when another candidate
        // reaches it. Two candidates that reach each other through a cycle are both dropped.
        return new System.Collections.Generic.HashSet<string>(
            waits.Where(m => !waits.Any(o => o != m && Reaches(o, m, workflow))));
    }

    /// <summary>종료 노드는 항상, 그 밖의 노드는 병합 모드가 WaitAll(기본값)일 때 모든 입력을 기다린다.</summary>
    private static bool WaitsForAll(WorkflowNode node)
    {
        // A null MergeMode is treated as WaitAll. Only an explicit non-WaitAll mode makes a
        // non-End node fire without waiting for all its inputs.
        if (node.NodeType.Category() != WorkflowNodeCategory.End)
            return (node.Config.MergeMode ?? MergeMode.WaitAll) == MergeMode.WaitAll;
        return true;
    }

    /// <summary><paramref name="from"/>에서 <paramref name="to"/>로 도달 가능한지 여부.</summary>
    private static bool Reaches(string from, string to, WorkflowDefinition workflow)
    {
        // The search starts from the direct successors of from. So from == to is true only when a
        // cycle leads back to the start node.
        var visited = new System.Collections.Generic.HashSet<string> { from };
        var queue = new System.Collections.Generic.Queue<string>(
            workflow.Connections.Where(c => c.FromNodeId == from).Select(c => c.ToNodeId));
        while (queue.Count > 0)
        {
            var cur = queue.Dequeue();
            if (cur == to) return true;
            if (visited.Add(cur))
                foreach (var c in workflow.Connections.Where(c => c.FromNodeId == cur))
                    queue.Enqueue(c.ToNodeId);
        }
        return false;
    }

    /// <summary>
    /// Grouping by id keeps the first node when ids repeat, so ToDictionary cannot throw on a
    /// duplicate key.
    /// </summary>
    private static System.Collections.Generic.Dictionary<string, WorkflowNode> BuildNodeIndex(WorkflowDefinition workflow)
        => workflow.Nodes.GroupBy(n => n.Id).ToDictionary(g => g.Key, g => g.First());

    /// <summary>
    /// nodeId에 도달하는 경로를 거슬러 올라가, compose 노드를 거치지 않고 트리거까지 닿는
    /// 경로가 하나라도 있으면 true.
    /// </summary>
    private static bool LacksComposeUpstream(string nodeId, WorkflowDefinition workflow,
        System.Collections.Generic.IReadOnlyDictionary<string, WorkflowNode> nodeById)
    {
        // One visited set is shared by the whole walk. A node reached again through another path
        // returns false, because it has already been explored.
        var visited = new System.Collections.Generic.HashSet<string>();

        bool Walk(string current)
        {
            if (!visited.Add(current)) return false;

            var upstreamIds = workflow.Connections
                .Where(c => c.ToNodeId == current)
                .Select(c => c.FromNodeId)
                .ToList();

            // A node with no inputs counts as a bypass only if it is a trigger. A disconnected
            // fragment with a non-trigger root does not count as a bypass.
            if (upstreamIds.Count == 0)
                return nodeById.TryGetValue(current, out var n)
                    && n.NodeType.Category() == WorkflowNodeCategory.Trigger;

            foreach (var id in upstreamIds)
            {
                // Links from ids missing from the index are ignored. A compose node ends that
                // path, because the path is satisfied there.
                if (!nodeById.TryGetValue(id, out var up)) continue;
                if (up.NodeType == WorkflowNodeType.ActionComposeMail) continue;
                // The first bypassing path found ends the search with true.
                if (Walk(id)) return true;
            }
            return false;
        }

        return Walk(nodeId);
    }

    /// <summary>
    /// 콘텐츠 소스 노드를 거치지 않고 트리거에서 nodeId까지 닿는 경로가 있는지 확인
    /// </summary>
    private static bool LacksSummaryUpstream(string nodeId, WorkflowDefinition workflow,
        System.Collections.Generic.IReadOnlyDictionary<string, WorkflowNode> nodeById,
        System.Collections.Generic.IReadOnlySet<WorkflowNodeType> contentSources)
    {
        // This uses the same backward walk as LacksComposeUpstream, but any node type in
        // contentSources stops a path instead of compose.
        var visited = new System.Collections.Generic.HashSet<string>();

        bool Walk(string current)
        {
            if (!visited.Add(current)) return false;

            var upstreamIds = workflow.Connections
                .Where(c => c.ToNodeId == current)
                .Select(c => c.FromNodeId)
                .ToList();

            // 어떤 경로가 소스 없이 트리거까지 도달하면 콘텐츠 소스를 거치지 않은 것.
            if (upstreamIds.Count == 0)
                return nodeById.TryGetValue(current, out var n)
                    && n.NodeType.Category() == WorkflowNodeCategory.Trigger;

            foreach (var id in upstreamIds)
            {
                // Unknown upstream ids are skipped, so they can neither satisfy nor break a path.
                if (!nodeById.TryGetValue(id, out var upstream)) continue;
                if (contentSources.Contains(upstream.NodeType)) continue;
                if (Walk(id)) return true;
            }
            return false;
        }

        return Walk(nodeId);
    }

    /// <summary>
    /// 필터 노드가 스팸 필터의 근거로 받아들여지는지 확인 — 발신자 축의 조건이나
    /// 광고 라벨을 포함하는 제목 조건이 하나 이상 있어야 한다. 값이 빈 규칙은 무시한다.
    /// </summary>
    private static bool FilterHasHighConfidenceAxis(WorkflowNodeConfig config)
    {
        // A filter node with no rules never qualifies.
        var rules = config.FilterRules;
        if (rules is null) return false;
        foreach (var rule in rules)
        {
            // A rule whose value is null or only whitespace is ignored, whatever its field. Only
            // the field and the value are examined, not any comparison setting of the rule.
            var value = (rule.Value ?? string.Empty).Trim();
            if (value.Length == 0) continue;
            switch (rule.Field)
            {
                // 발신자 축은 내용이 아니라 보낸사람을 직접 식별한다.
                case FilterField.SenderEmail:
                case FilterField.SenderDomain:
                case FilterField.SenderName:
                    // Any sender-based rule with a non-blank value qualifies the whole filter at
                    // once.
                    return true;

                // 제목의 광고 라벨은 발신자 조건 없이도 확신 있는 신호로 받아들인다.
                case FilterField.Subject when value.Contains("광고", System.StringComparison.OrdinalIgnoreCase):
                    // A subject rule qualifies only if its value contains the label text, ignoring
                    // case. Any other subject text does not qualify.
                    return true;
            }
        }
        return false;
    }

    /// <summary>
    /// This is the same backward walk again. Only an ActionFilter node that passes
    /// FilterHasHighConfidenceAxis stops a path. Any other filter node is walked through like any
    /// other node.
    /// </summary>
    private static bool LacksHighConfidenceFilterUpstream(string nodeId, WorkflowDefinition workflow,
        System.Collections.Generic.IReadOnlyDictionary<string, WorkflowNode> nodeById)
    {
        var visited = new System.Collections.Generic.HashSet<string>();

        bool Walk(string current)
        {
            if (!visited.Add(current)) return false;

            var upstreamIds = workflow.Connections
                .Where(c => c.ToNodeId == current)
                .Select(c => c.FromNodeId)
                .ToList();

            // 확신 있는 필터 없이 트리거까지 도달한 경로.
            if (upstreamIds.Count == 0)
                return nodeById.TryGetValue(current, out var n)
                    && n.NodeType.Category() == WorkflowNodeCategory.Trigger;

            foreach (var id in upstreamIds)
            {
                if (!nodeById.TryGetValue(id, out var up)) continue;
                // A filter that fails the confidence test does not end the path, so the walk
                // continues above it toward the trigger.
                if (up.NodeType == WorkflowNodeType.ActionFilter && FilterHasHighConfidenceAxis(up.Config))
                    continue;
                if (Walk(id)) return true;
            }
            return false;
        }

        return Walk(nodeId);
    }

    /// <summary>
    /// Workflow-level issues are always Error and carry no node, field or message key.
    /// </summary>
    private static ValidationIssue StructIssue(string message) => new()
    {
        NodeId = null,
        NodeName = null,
        Severity = ValidationIssue.SeverityLevel.Error,
        Message = message,
        Field = null,
    };

    /// <summary>
    /// 메시지와 함께 메시지 키를 싣는 노드 문제.
    /// </summary>
    private static ValidationIssue NodeIssue(
        WorkflowNode node, ValidationIssue.SeverityLevel severity,
        string englishMessage, string messageKey) => new()
        {
            NodeId = node.Id,
            NodeName = node.Name,
            Severity = severity,
            Message = (node.Name != node.NodeType.RawValue() ? $"[{node.NodeType.RawValue()}] " : string.Empty)
                      + englishMessage,
            Field = null,
            MessageKey = messageKey,
        };

    /// <summary>
    /// The message gets a bracketed raw type prefix whenever the node's name differs from its raw
    /// type value, so a renamed node still shows its type. This overload sets no MessageKey.
    /// </summary>
    private static ValidationIssue NodeIssue(WorkflowNode node, ValidationIssue.SeverityLevel severity, string message) => new()
    {
        NodeId = node.Id,
        NodeName = node.Name,
        Severity = severity,
        Message = (node.Name != node.NodeType.RawValue() ? $"[{node.NodeType.RawValue()}] " : string.Empty) + message,
        Field = null,
    };

    /// <summary>
    /// True when any node's category is Trigger. An empty node list gives false.
    /// </summary>
    public static bool HasTrigger(System.Collections.Generic.IReadOnlyList<WorkflowNode> nodes)
        => nodes.Any(n => n.NodeType.Category() == WorkflowNodeCategory.Trigger);

    /// <summary>
    /// True when any node's category is End. An empty node list gives false.
    /// </summary>
    public static bool HasEnd(System.Collections.Generic.IReadOnlyList<WorkflowNode> nodes)
        => nodes.Any(n => n.NodeType.Category() == WorkflowNodeCategory.End);

    /// <summary>주어진 노드 유형을 추가할 수 있는지 여부.</summary>
    public static bool CanAdd(System.Collections.Generic.IReadOnlyList<WorkflowNode> nodes, WorkflowNodeType nodeType) =>
        nodeType.Category() switch
        {
            WorkflowNodeCategory.Trigger => HasTrigger(nodes) is false,
            WorkflowNodeCategory.End => HasEnd(nodes) is false,
            _ => true,
        };

    /// <summary>트리거/종료 노드는 삭제할 수 없다.</summary>
    public static bool CanDelete(System.Collections.Generic.IReadOnlyList<WorkflowNode> nodes, string nodeId)
    {
        // An unknown id returns false, as do trigger and end nodes. Any other existing node can be
        // deleted.
        var node = nodes.FirstOrDefault(n => n.Id == nodeId);
        return node is not null
            && node.NodeType.Category() is not (WorkflowNodeCategory.Trigger or WorkflowNodeCategory.End);
    }
}
