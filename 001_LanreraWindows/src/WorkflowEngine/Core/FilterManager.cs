/*
 * Evaluates filter nodes. FilterRuleTool checks and explains rule lists against an email,
 * FilterLegacyConditionTool reads legacy conditions as truthy values, and FilterAIJudgmentTool
 * makes AI judgments through the injected client. CombinePassed merges the rule and AI outcomes
 * according to the FilterType. The remaining members map pass and fail actions to flag keys and
 * mark a mail important through MailboxTool. The AI client is the only state and must be non-null
 * at construction.
 */
using Lanrera.Windows.Views.Workflow.SettingsPanels;
using Lanrera.Windows.WorkflowEngine.Config;
using Lanrera.Windows.WorkflowEngine.Executors;

namespace Lanrera.Windows.WorkflowEngine.Core;

public sealed class FilterManager
    {
        public const string FilterAiPromptKey = "filter_ai_prompt";
        private readonly IWorkflowAiClient _ai;

        public FilterManager(IWorkflowAiClient ai)
        {
            _ai = ai ?? throw new ArgumentNullException(nameof(ai));
        }

        public bool EvaluateRules(IReadOnlyList<FilterRule>? rules, EmailEntitySnapshot? email,
            FilterLogicOperator logic = FilterLogicOperator.And, string? mailSummary = "") =>
            FilterRuleTool.EvaluateRules(rules, email, logic, mailSummary);

        public string ExplainRules(IReadOnlyList<FilterRule>? rules, EmailEntitySnapshot? email,
            FilterLogicOperator logic = FilterLogicOperator.And, string? mailSummary = "") =>
            FilterRuleTool.ExplainRules(rules, email, logic, mailSummary);

        public bool EvaluateLegacyCondition(string? resolved) =>
            FilterLegacyConditionTool.IsTruthy(resolved);

        /// <summary>
        /// The two AI methods differ only in their flags: this one passes preResolved and
        /// preferSendEmailTool as true, and JudgeAiResolvedAsync passes both as false.
        /// </summary>
        public async Task<bool> EvaluateAiAsync(string prompt, EmailEntitySnapshot? emailContext,
            CancellationToken ct = default) =>
            await FilterAIJudgmentTool.JudgeAsync(_ai, prompt, emailContext,
                preResolved: true, preferSendEmailTool: true, ct);

        public async Task<bool> JudgeAiResolvedAsync(string resolvedPrompt,
            EmailEntitySnapshot? emailContext, CancellationToken ct = default) =>
            await FilterAIJudgmentTool.JudgeAsync(_ai, resolvedPrompt, emailContext,
                preResolved: false, preferSendEmailTool: false, ct);

        /// <summary>
        /// Hybrid needs both outcomes, so rules true with AI false gives false. Any FilterType not
        /// listed passes.
        /// </summary>
        public bool CombinePassed(FilterType filterType, bool rulesPassed, bool aiPassed)
        {
            return filterType switch
            {
                FilterType.Rules => rulesPassed,
                FilterType.Ai => aiPassed,
                FilterType.Hybrid => rulesPassed && aiPassed,
                _ => true,
            };
        }

        public static readonly IReadOnlySet<string> PublicOutputKeys =
            new HashSet<string>(StringComparer.Ordinal)
            {
                FilterAiPromptKey,
                "filter_archive",
                "filter_mark_important",
                "filter_mark_read",
                "filter_skip_to_end",
            };

        public string PassFlagKey(FilterPassAction action) =>
            FilterPostActionTool.PassFlagKey(action);

        public string FailFlagKey(FilterFailAction action) =>
            FilterPostActionTool.FailFlagKey(action);

        public bool RequiresMarkImportant(FilterPassAction action) =>
            FilterPostActionTool.RequiresMarkImportant(action);

        /// <summary>
        /// Sends a MarkImportant edit for the email with "workflow" as the last text argument and
        /// null for the three optional values, returning the tool's result.
        /// </summary>
        public async Task<string?> PerformMarkImportantAsync(string emailId,
            IWorkflowMailboxCommands? commands, CancellationToken ct = default) =>
            await MailboxTool.PerformAsync(MailEditActionType.MarkImportant, emailId, commands,
                null, null, null, "workflow", ct);
    }
