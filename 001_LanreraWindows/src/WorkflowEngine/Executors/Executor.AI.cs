/*
 * Suggests recipients for a workflow node and publishes them to the run context. It first settles
 * the prompt and a reply/forward intent. Forward intent draws on the smart suggestion minus the
 * original sender; otherwise the configured suggestion type picks the source. The candidates then
 * drop the account's own address and, in Compose mode, anyone already in "draft_recipients",
 * before being capped and formatted. Results go into context keys and a RecipientSuggestion
 * outcome, and a non-empty result also overwrites "draft_recipients", which a later Compose-mode
 * node reads as its exclusion seed.
 */
using Lanrera.Windows.Views.Workflow.Model;
using Lanrera.Windows.WorkflowEngine.Config;
using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Windows.WorkflowEngine.Executors;

public sealed class RecipientSuggestionExecutor : INodeExecutor
{
    private const string DefaultRecipientPrompt = "From the email body, identify the people who should receive this message.";

    /// <summary>
    /// 회신/전달 의도를 찾기 위해 다음 노드들을 BFS로 훑을 때 방문하는 최대 노드 수.
    /// </summary>
    private const int IntentLookaheadHops = 8;
    /// <summary>
    /// The resolver and contact service are optional and are only handed through to
    /// SuggestSmartAsync; a null one reaches it as null.
    /// </summary>
    private readonly IWorkflowAiClient _ai; private readonly IRecipientResolver? _resolver; private readonly Lanrera.Windows.WorkflowEngine.Mcp.IMcpContactService? _contacts;
    public RecipientSuggestionExecutor(IWorkflowAiClient ai, IRecipientResolver? resolver = null, Lanrera.Windows.WorkflowEngine.Mcp.IMcpContactService? contacts = null) { _ai = ai; _resolver = resolver; _contacts = contacts; }
    public async Task<NodeExecutionResult> ExecuteAsync(WorkflowNode node, WorkflowExecutionContext context, CancellationToken ct = default)
    {
        // The observation scope is disposed when the method returns, so it covers every suggestion
        // call below.
        using var _obs = AiObservation.Use("recipient", node.Config.RecipientSuggestionPrompt, run: context.RunId);
        using var manager = new RecipientSuggestionManager();
        _ = _ai;
        var config = node.Config;
        var email = context.TriggerEmail;
        Serilog.Log.Debug("[RecipientSuggestionExecutor] 수신자 추천 시작 (타입: {Type})", config.RecipientSuggestionType ?? RecipientSuggestionType.History);

        // A null or empty configured prompt uses the default text; otherwise the prompt is
        // expanded against the run's template values.
        var resolvedPrompt = string.IsNullOrEmpty(config.RecipientSuggestionPrompt)
            ? DefaultRecipientPrompt
            : context.ResolveTemplate(config.RecipientSuggestionPrompt);

        // The cap defaults to 5. It is sent to the smart suggester and applied again by Take after
        // all exclusions.
        var maxCount = config.RecipientSuggestionMaxCount ?? 5;

        // Intent detection gets the raw configured prompt, not the template-expanded one, and null
        // or empty skips straight to scanning downstream nodes.
        var intent = ResolveForwardReplyIntent(node, context, config.RecipientSuggestionPrompt);
        Serilog.Log.Debug("[RecipientSuggestionExecutor] 의도 감지: {Intent}", intent);

        // The mail summary is fetched once and shared by every smart-suggestion call in either
        // branch.
        var mailSummaryReport = await context.MailSummaryReportAsync().ConfigureAwait(false);
        IReadOnlyList<RecipientCandidate> rawCandidates;
        // A forward intent ignores the configured suggestion type entirely.
        if (intent == ReplyForwardIntent.Forward)
        {
            // 전달은 스마트 추천(조직도)의 결과를 쓰되 원본 발신자는 후보에서 제외한다.
            // 전달 대상은 원본 발신자가 아니라 다른 사람들이다.
            var baseline = await manager.SuggestSmartAsync(
                email, resolvedPrompt, maxCount, mailSummaryReport, _contacts, _resolver, ct).ConfigureAwait(false);
            // With no sender address the exclusion list is empty and the baseline passes through
            // unchanged.
            var excludeSeeds = string.IsNullOrEmpty(email.Email)
                ? (IReadOnlyList<string>)Array.Empty<string>()
                : new[] { email.Email };
            rawCandidates = manager.ExcludeRecipients(baseline, excludeSeeds);
        }
        else
        {
            // A null type means History. Hybrid runs all three sources and merges them, and an
            // unmatched enum value yields no candidates.
            rawCandidates = (config.RecipientSuggestionType ?? RecipientSuggestionType.History) switch
            {
                RecipientSuggestionType.History => manager.SuggestFromHistory(email),
                RecipientSuggestionType.Context => manager.SuggestFromContext(email),
                RecipientSuggestionType.Smart => await manager.SuggestSmartAsync(
                    email, resolvedPrompt, maxCount, mailSummaryReport, _contacts, _resolver, ct).ConfigureAwait(false),
                RecipientSuggestionType.Hybrid => manager.MergeHybrid(
                    manager.SuggestFromHistory(email),
                    manager.SuggestFromContext(email),
                    await manager.SuggestSmartAsync(
                        email, resolvedPrompt, maxCount, mailSummaryReport, _contacts, _resolver, ct).ConfigureAwait(false)),
                _ => Array.Empty<RecipientCandidate>()
            };
        }

        // Own-account removal runs for both branches, before the draft seed is applied.
        var filtered = manager.ExcludeOwnAccount(rawCandidates, email.AccountEmail);

        // [작성중] 모드: 이미 만들어진 수신자 초안을 시드로 넘겨 같은 사람을 중복 추천하지 않게 한다.
        // 그 외 모드에는 시드가 없다.
        var mode = config.RecipientSuggestionMode.GetValueOrDefault();
        // Outside Compose mode the seed is always empty. A missing key, or a value that is not a
        // string list, also gives an empty seed.
        var seed = mode == RecipientSuggestionMode.Compose
            ? context.Retrieve<IReadOnlyList<string>>("draft_recipients") ?? (IReadOnlyList<string>)Array.Empty<string>()
            : Array.Empty<string>();
        if (mode == RecipientSuggestionMode.Compose)
        {
            Serilog.Log.Debug("[RecipientSuggestionExecutor] 작성중 모드 — 기존 수신자 {Count}명 제외 시드", seed.Count);
        }
        // Exclusions happen before the cap. Eight candidates, one being the own account and two
        // already in the draft, leave five, and Take(5) keeps all of them.
        var limited = manager.ExcludeRecipients(filtered, seed)
                          .Take(maxCount)
                          .ToList();

        var format = config.RecipientSuggestionOutputFormat ?? RecipientOutputFormat.NameAndEmail;
        var formatted = manager.FormatCandidates(limited, format);

        // These three keys are written on every run, so an empty result stores an empty list and a
        // count of 0.
        context.Store("suggested_recipients", limited.Select(c => c.Email).ToList());
        context.Store("suggested_recipients_formatted", formatted);
        context.Store("suggested_recipients_count", limited.Count);

        // An empty suggestion leaves any existing draft list untouched instead of clearing it.
        if (limited.Count > 0)
        {
            context.Store("draft_recipients", limited.Select(c => c.Email).ToList());
        }

        Serilog.Log.Debug("[RecipientSuggestionExecutor] {Count}명 추천 완료", limited.Count);

        var emails = limited.Select(c => c.Email).ToList();
        var fields = new List<NodeOutcomeField>();
        // The recipient list field is added only when there is at least one address. The intent
        // field below is always added.
        if (emails.Count > 0)
            fields.Add(new NodeOutcomeField("wf.outcome.recipients.suggested", new NodeOutcomeValue.StringList(emails)));
        var intentTag = intent switch
        {
            ReplyForwardIntent.Reply => "reply",
            ReplyForwardIntent.Forward => "forward",
            _ => "none"
        };
        // The intent becomes a localisation key, for example
        // "wf.outcome.recipients.intent.forward".
        fields.Add(new NodeOutcomeField("wf.outcome.recipients.intent", new NodeOutcomeValue.LocalizedKey($"wf.outcome.recipients.intent.{intentTag}")));
        context.EmitOutcome(node, NodeOutcomeKind.RecipientSuggestion, fields);

        return NodeExecutionResult.ContinueResult;
    }

    /// <summary>
    /// 이 노드가 회신 경로인지 전달 경로인지 판정한다.
    /// 판정 순서: (1) 자기 프롬프트에서 의도가 감지되면 그것을 쓴다.
    /// (2) 다음 노드들을 BFS로 훑어 메일 작성 노드의 AiPrompt에서 의도를 찾는다.
    /// 둘 다 없으면 None으로 둔다.
    /// </summary>
    private static ReplyForwardIntent ResolveForwardReplyIntent(WorkflowNode node, WorkflowExecutionContext context, string? ownPrompt)
    {
        if (!string.IsNullOrEmpty(ownPrompt))
        {
            var local = ReplyForwardTool.DetectIntent(ownPrompt);
            if (local != ReplyForwardIntent.None) return local;
        }

        // Node ids are compared ordinally, so a cycle or a node reachable by two paths is examined
        // once.
        var visited = new HashSet<string>(StringComparer.Ordinal);
        var queue = new Queue<WorkflowNode>(context.AllNextNodes(node));
        var steps = 0;
        // Steps count only newly visited nodes, so at most eight distinct nodes are examined
        // however many duplicates sit in the queue.
        while (queue.Count > 0 && steps < IntentLookaheadHops)
        {
            var current = queue.Dequeue();
            if (!visited.Add(current.Id)) continue;
            steps++;
            if (current.NodeType == WorkflowNodeType.ActionComposeMail
                && !string.IsNullOrEmpty(current.Config.AiPrompt))
            {
                var detected = ReplyForwardTool.DetectIntent(current.Config.AiPrompt);
                if (detected != ReplyForwardIntent.None) return detected;
            }
            // Breadth-first order means a compose node closer to this one decides the intent
            // before a farther one.
            foreach (var next in context.AllNextNodes(current)) queue.Enqueue(next);
        }

        return ReplyForwardIntent.None;
    }
}
