/*
 * Runs a workflow filter node that either starts a loop or judges the trigger mail and picks a
 * branch. ExecuteAsync sends For mode to ExecuteForLoopAsync, which only returns a loop descriptor
 * and never looks at the mail. Every other mode goes to ExecuteIfFilterAsync. It and
 * EvaluatePassAsync both rely on EvaluateCoreAsync, which works out the filter type and runs the
 * rules and/or AI check through a FilterManager built for that call. Only ExecuteIfFilterAsync
 * goes further: it logs the reason, runs the pass or fail action, stores flags in the shared
 * context, emits an outcome and returns branch 0 or 1.
 */
using Lanrera.Windows.WorkflowEngine.Config;
using Lanrera.Windows.WorkflowEngine.Core;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.Views.Workflow.Model;
using Serilog;

namespace Lanrera.Windows.WorkflowEngine.Executors;

/// <summary>
/// 거르기(Filter) 노드.
/// 규칙(Rules) · AI · 혼합 · 반복(For)을 지원하고, 통과/거부에 따라 다른 액션을 실행한다.
/// </summary>
public sealed class FilterExecutor(IWorkflowAiClient ai, IWorkflowMailboxCommands? commands = null) : INodeExecutor
{
    public Task<NodeExecutionResult> ExecuteAsync(WorkflowNode node, WorkflowExecutionContext context, CancellationToken ct = default)
    {
        var config = node.Config;
        return config.FilterMode == FilterMode.For
            ? ExecuteForLoopAsync(node, config, context, ct)
            : ExecuteIfFilterAsync(node, config, context, ct);
    }

    /// <summary>통과 여부만 판정한다(분기·액션 없이).</summary>
    public async Task<bool> EvaluatePassAsync(WorkflowNode node, WorkflowExecutionContext context, CancellationToken ct = default)
    {
        // Opens the same observation scope as ExecuteIfFilterAsync, so the AI judgement is tracked
        // the same way, but no action, flag, outcome or log entry follows.
        using var _obs = AiObservation.Use("filter_judge", node.Config.FilterAiPrompt, null, null, context.RunId, null, null);
        return (await EvaluateCoreAsync(node, context, ct)).finalPassed;
    }

    // ── 반복(For) 모드 ──
    private Task<NodeExecutionResult> ExecuteForLoopAsync(
        WorkflowNode node, WorkflowNodeConfig config, WorkflowExecutionContext context, CancellationToken ct)
    {
        // A null maximum falls back to 1000, and zero or a negative value is raised to 1.
        var cap = Math.Max(1, config.FilterMaxIterations ?? 1000);
        if (config.FilterRepeatKind != FilterRepeatKind.Condition)     // 횟수 반복 — 지정한 만큼 돈다
        {
            // The count is kept between 1 and the cap: a count of 5000 with no maximum set gives
            // 1000, and a count of 0 gives 1.
            var times = Math.Min(Math.Max(1, config.FilterLoopCount ?? 1), cap);
            Log.Information("[워크플로/거르기] {Node} 횟수 반복 — 본문 {Count}회 (run {Run})",
                WorkflowRunTrace.NodeLabel(node), times, WorkflowRunTrace.RunShort(context.RunId));
            return Task.FromResult<NodeExecutionResult>(new NodeExecutionResult.Loop(new WorkflowLoopKind.Count(times)));
        }
        Log.Information("[워크플로/거르기] {Node} 조건 반복 — 조건이 참인 동안(상한 {Cap}) (run {Run})",
            WorkflowRunTrace.NodeLabel(node), cap, WorkflowRunTrace.RunShort(context.RunId));
        return Task.FromResult<NodeExecutionResult>(new NodeExecutionResult.Loop(new WorkflowLoopKind.Condition(cap)));
    }

    // ── 필터 모드: 통과=0(분기1), 거부=1(분기2) ──
    private async Task<NodeExecutionResult> ExecuteIfFilterAsync(
        WorkflowNode node, WorkflowNodeConfig config, WorkflowExecutionContext context, CancellationToken ct)
    {
        using var _obs = AiObservation.Use("filter_judge", config.FilterAiPrompt, null, null, context.RunId, null, null);

        // EvaluateCoreAsync also hands back the manager and mail summary so the explanation below
        // can reuse them instead of building them again.
        var (filterType, manager, mailSummary, rulesPassed, aiPassed, finalPassed)
            = await EvaluateCoreAsync(node, context, ct);

        // 규칙 판정의 설명
        string DescribeRules()
        {
            // Follows the same order as EvaluateRules (structured rules, then the legacy
            // condition, then no rules), so the text matches the check that actually ran.
            var rules = config.FilterRules;
            if (rules is { Count: > 0 })
                return manager.ExplainRules(rules, context.TriggerEmail,
                    config.FilterLogicOperator.GetValueOrDefault(), mailSummary);
            return !string.IsNullOrEmpty(config.FilterCondition)
                ? $"조건 {LogPrivacy.Shape(config.FilterCondition)} → {(rulesPassed ? "참" : "거짓")}"
                : "규칙 없음(통과)";
        }

        // 판정은 흐름의 근거다 — 어느 쪽으로 갔고 이유가 무엇인지 남긴다.
        string why;
        // A failure while building the explanation only changes the logged text; the decision and
        // the branch taken stay the same.
        try
        {
            why = filterType switch
            {
                FilterType.Rules  => DescribeRules(),
                FilterType.Ai     => $"AI {(aiPassed ? "통과" : "차단")}",
                FilterType.Hybrid => $"{DescribeRules()} · AI {(aiPassed ? "통과" : "차단")}",
                _                 => "판정 방식 미상(통과)"
            };
        }
        catch (Exception ex)
        {
            why = $"(판정 설명 실패: {ex.GetType().Name})";
        }
        Log.Information("[워크플로/거르기] {Node} {Decision} — 방식={Type} · {Why} · 메일 {MailId} 제목 {Subject} (run {Run})",
            WorkflowRunTrace.NodeLabel(node), finalPassed ? "통과" : "차단", filterType.ToString(), why,
            LogPrivacy.MailTag(context.TriggerEmail.Id), LogPrivacy.Shape(context.TriggerEmail.Subject),
            WorkflowRunTrace.RunShort(context.RunId));

        // 설명 수집가가 읽을 결과 모델 — 어느 쪽으로 갔고, 조건이 뭐였는지
        var conditionText = config.FilterCondition ?? config.FilterAiPrompt ?? string.Empty;

        if (finalPassed)
        {
            // The pass action is awaited before the outcome is emitted and the branch returned, so
            // any mark-important call and flag write finish first.
            if (config.FilterOnPassAction is { } passAction)
                await HandlePassAction(passAction, context, manager, commands, ct);

            var passFields = new List<NodeOutcomeField> { new("wf.outcome.filter.decision", new NodeOutcomeValue.LocalizedKey("wf.outcome.filter.passed")) };
            if (conditionText.Length > 0) passFields.Add(new("wf.outcome.filter.condition", new NodeOutcomeValue.Text(conditionText)));
            // The starred field is added only when the context holds boolean true under this key;
            // a missing key or a value of any other type leaves it out.
            if (context.Retrieve("filter_mark_important") is bool flagged && flagged) passFields.Add(new("wf.outcome.classify.starred", new NodeOutcomeValue.Flag(true)));
            context.EmitOutcome(node, NodeOutcomeKind.FilterDecision, passFields);
            return NodeExecutionResult.BranchTo(0);     // 통과 분기
        }
        else
        {
            // The fail action only stores a context flag, so it runs synchronously.
            if (config.FilterOnFailAction is { } failAction)
                HandleFailAction(failAction, context, manager);

            var failFields = new List<NodeOutcomeField> { new("wf.outcome.filter.decision", new NodeOutcomeValue.LocalizedKey("wf.outcome.filter.blocked")) };
            if (conditionText.Length > 0) failFields.Add(new("wf.outcome.filter.condition", new NodeOutcomeValue.Text(conditionText)));
            context.EmitOutcome(node, NodeOutcomeKind.FilterDecision, failFields);
            return NodeExecutionResult.BranchTo(1);     // 거부 분기
        }
    }

    private async Task<(FilterType filterType, FilterManager manager, string mailSummary,
        bool rulesPassed, bool aiPassed, bool finalPassed)> EvaluateCoreAsync(
        WorkflowNode node, WorkflowExecutionContext context, CancellationToken ct)
    {
        var config = node.Config;
        var filterType = InferFilterType(config);
        // A new manager is made on each evaluation, so no filter state carries over between runs.
        var manager = new FilterManager(ai);
        // The summary is fetched even for an AI-only filter, where the rules path does not use it.
        var mailSummary = await context.MailSummaryTextAsync();

        bool rulesPassed, aiPassed;
        // In single-mode filters the unused side is set to false. An unknown type sets both sides
        // to true, and CombinePassed makes the final decision in every case.
        switch (filterType)
        {
            case FilterType.Rules:
                rulesPassed = EvaluateRules(config, context, manager, mailSummary);
                aiPassed = false;
                break;
            case FilterType.Ai:
                rulesPassed = false;
                aiPassed = await EvaluateAi(config, context, manager, ct);
                break;
            case FilterType.Hybrid:
                rulesPassed = EvaluateRules(config, context, manager, mailSummary);
                aiPassed = await EvaluateAi(config, context, manager, ct);
                break;
            default:
                rulesPassed = true;
                aiPassed = true;
                break;
        }

        var finalPassed = manager.CombinePassed(filterType, rulesPassed, aiPassed);
        return (filterType, manager, mailSummary, rulesPassed, aiPassed, finalPassed);
    }

    private static FilterType InferFilterType(WorkflowNodeConfig config)
    {
        // An explicitly set type always wins, even if the other settings would suggest something
        // else.
        if (config.FilterType is { } t) return t;

        var hasAi = !string.IsNullOrEmpty(config.FilterAiPrompt);
        var hasRules = config.FilterRules is { Count: > 0 } ||
                       !string.IsNullOrEmpty(config.FilterCondition);

        // For example, an AI prompt plus a legacy condition gives Hybrid. With no prompt, rules or
        // condition the type is Rules, and that passes because EvaluateRules returns true for an
        // empty condition.
        if (hasAi && hasRules) return FilterType.Hybrid;
        if (hasAi) return FilterType.Ai;
        return FilterType.Rules;
    }

    private static bool EvaluateRules(
        WorkflowNodeConfig config, WorkflowExecutionContext context,
        FilterManager manager, string mailSummary)
    {
        // 구조화된 규칙 우선, 없으면 레거시 조건식
        var rules = config.FilterRules;
        if (rules is { Count: > 0 })
            return manager.EvaluateRules(rules, context.TriggerEmail,
                config.FilterLogicOperator.GetValueOrDefault(), mailSummary);

        // An empty legacy condition counts as passing; otherwise the condition's templates are
        // resolved before it is evaluated.
        return string.IsNullOrEmpty(config.FilterCondition) ||
               EvaluateLegacyCondition(config.FilterCondition, context, manager);
    }

    private static bool EvaluateLegacyCondition(string condition, WorkflowExecutionContext context, FilterManager manager)
    {
        var resolved = context.ResolveTemplate(condition);
        return manager.EvaluateLegacyCondition(resolved);
    }

    private static async Task<bool> EvaluateAi(
        WorkflowNodeConfig config, WorkflowExecutionContext context,
        FilterManager manager, CancellationToken ct)
    {
        // A missing prompt lets the AI side pass, so a Hybrid filter with no prompt relies on its
        // rules.
        if (string.IsNullOrEmpty(config.FilterAiPrompt)) return true;
        var resolvedPrompt = context.ResolveTemplate(config.FilterAiPrompt) + context.DataSheetPromptBlock(50);
        // The resolved prompt is stored before the judge is called, so later steps can read the
        // exact prompt that was sent.
        context.Store("filter_ai_prompt", resolvedPrompt);
        return await manager.JudgeAiResolvedAsync(resolvedPrompt, context.TriggerEmail, ct);
    }

    private static async Task HandlePassAction(
        FilterPassAction action, WorkflowExecutionContext context,
        FilterManager manager, IWorkflowMailboxCommands? commands, CancellationToken ct)
    {
        if (manager.RequiresMarkImportant(action))
        {
            var mailId = context.TriggerEmail.Id;
            // Marking is skipped when the trigger mail has no id. The commands object, which may
            // be null, is passed to the manager as is.
            if (!string.IsNullOrEmpty(mailId))
                await manager.PerformMarkImportantAsync(mailId, commands, ct);
        }

        // 다음 노드가 공유하는 통과 플래그.
        var flagKey = manager.PassFlagKey(action);
        // The manager returns a null key for actions that do not set a flag, and then nothing is
        // stored.
        if (flagKey is not null)
            context.Store(flagKey, true);
    }

    private static void HandleFailAction(FilterFailAction action, WorkflowExecutionContext context, FilterManager manager)
    {
        var flagKey = manager.FailFlagKey(action);
        if (flagKey is not null)
            context.Store(flagKey, true);
    }
}
