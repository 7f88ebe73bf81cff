/*
 * Builds the subject, body and recipient list for a compose-mail workflow node and publishes them
 * into the execution context. ExecuteAsync detects reply or forward intent from the AI prompt and
 * resolves recipients through ResolveRecipientsWithSource. It then either asks the AI client for a
 * body and a separate subject, or fills the manual templates. Any {{key}} tokens still left are
 * logged and stripped. The results are then stored under composed_*, draft_* and recipient-source
 * keys, pushed to the global layer, and emitted as a DraftMail outcome. For replies, In-Reply-To
 * and the References chain from BuildReferencesChain are stored as well.
 */
using Lanrera.Windows.Insights;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.Views.Workflow.Model;
using Lanrera.Windows.WorkflowEngine.Config;
using Lanrera.Windows.WorkflowEngine.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Lanrera.Windows.WorkflowEngine.Executors
{
    /// <summary>
    /// COMPOSE_MAIL 노드 실행기.
    ///
    /// 작성 모드(config.ComposeMailMode)에 따라 제목·본문을 만든다:
    ///   - Ai (AI 작성)
    ///       프롬프트에 가용 시간·수신자 안내·데이터/웹 블록을 덧붙여 AI에 본문을 요청하고,
    ///       원본 메일 제목·요약과 본문으로 제목을 따로 생성한다. 제목이 비면 스레드 제목 상속 → "제목 없음" 순으로 폴백한다.
    ///   - Manual (직접 작성)
    ///       node.Config.EmailSubjectTemplate / EmailBodyTemplate({{key}} 자리표시자 치환)으로 AI 호출 없이 작성한다.
    ///
    /// 수신자는 설정 → 추천 수신자 순으로 정하고, 출처와 함께 컨텍스트에 저장한다.
    /// 결과는 composed_* / draft_* 키로 저장되며 실제 발송은 이 executor가 하지 않는다.
    /// </summary>
    public sealed class ComposeMailExecutor : INodeExecutor
    {
        /// <summary>
        /// AI client set once by the constructor. It is handed to ComposeMailManager for the body
        /// and to ComposeAITool for the subject.
        /// </summary>
        private readonly IWorkflowAiClient _ai;

        // 수신자 해석 출처 메타 context 키.
        public const string RecipientsSourceKey = "composed_recipients_source";
        public const string RecipientsNodeKey = "composed_recipients_node"; // 수신자를 정한 노드 id
        /// <summary>
        /// A later compose node reads this list back in ResolveRecipientsWithSource when its own
        /// config uses upstream recipients.
        /// </summary>
        public const string RecipientsConfigKnownKey = "composed_recipients_config_known"; // 결정적 설정 주소

        public ComposeMailExecutor(IWorkflowAiClient ai, IWorkflowMailSendService? mailSend = null)
        {
            _ai = ai; // mailSend는 사용하지 않는다 — 본문 저장(composed_*)만 수행한다
        }

        /// <summary>
        /// Returns ContinueResult on success. It throws WorkflowExecutionException for a missing AI
        /// prompt, empty manual templates or a failed AI body. The Store calls below run only after
        /// composition succeeds.
        /// </summary>
        public async Task<NodeExecutionResult> ExecuteAsync(
            WorkflowNode node, WorkflowExecutionContext context, CancellationToken ct = default)
        {
            WorkflowNodeConfig config = node.Config;
            // The trigger snapshot supplies the sender address, subject, thread id, account and
            // Message-ID used throughout.
            EmailEntitySnapshot email = context.PrivilegedTriggerEmail(WorkflowNodeType.ActionComposeMail);

            // A null mode falls back to Ai.
            var mode = config.ComposeMailMode ?? ComposeMailMode.Ai;

            // 작업 매니저는 컨텍스트 주입(InjectAvailability) + AppendRecipientGuide + ComposeBodyAsync의 유일한 출처.
            var composeManager = new ComposeMailManager();
            try
            {
                // Intent is detected only in Ai mode with a non-null prompt. Manual mode is always
                // None, so manual drafts never get a subject prefix or reply headers.
                var intent = mode == ComposeMailMode.Ai && config.AiPrompt != null
                    ? DetectIntent(config.AiPrompt)
                    : ReplyForwardIntent.None;
                // 수신자는 설정이 채우고, 비면 추천 답장자. 출처도 함께 저장한다.
                var resolvedRecipients = ResolveRecipientsWithSource(intent, email, config, context);
                // Recipients are resolved before the mode switch so the Ai branch can add a
                // recipient guide to the prompt.
                var recipients = resolvedRecipients.Recipients;
                var recipientSource = ComposeRecipientSourceCodes.Code(resolvedRecipients.Source);
                // A null ConfigKnown becomes an empty array, so the stored key and the global
                // field are always a list.
                var recipientsConfigKnown = resolvedRecipients.ConfigKnown ?? Array.Empty<string>();

                string finalSubject = string.Empty;
                string finalBody = string.Empty;
                // composeOrigin and composePromptLen only feed the final log. In Manual mode the
                // prompt length stays 0.
                string composeOrigin = "-";
                int composePromptLen = 0;

                var runTag = WorkflowRunTrace.RunShort(context.RunId);
                var nodeLabel = WorkflowRunTrace.NodeLabel(node);

                // 이 블록 안의 모든 AI 시도를 COMPOSE_MAIL 노드의 단건 시도로 묶어 기록한다.
                using var _obs = AiObservation.Use(
                    intent == ReplyForwardIntent.None ? "compose" : "reply_draft",
                    mode == ComposeMailMode.Ai ? config.AiPrompt ?? string.Empty : null,
                    run: context.RunId);

                // 시작 로그 1줄 — 작성 모드·의도·수신자·트리거 메일.
                Serilog.Log.Debug(
                    "[ComposeMailExecutor] {Node} 시작 — 모드={Mode} 의도={Intent} 설정수신자 {CfgCount}명 추천수신자 {SugCount}명 → 수신자 [{Rcpts}] 트리거 mail={MailId} (run {Run})",
                    WorkflowRunTrace.NodeLabelDetail(node),
                    mode.ToString(),
                    intent.ToString(),
                    config.RecipientEmails?.Count ?? 0,
                    context.Retrieve<IReadOnlyList<string>>("suggested_recipients")?.Count ?? 0,
                    WorkflowRunTrace.Clip(WorkflowRunTrace.MaskEmails(string.Join(", ", recipients)), 300),
                    email.Id ?? "-",
                    runTag);

                switch (mode)
                {
                    case ComposeMailMode.Ai:
                    {
                        // A null or whitespace-only prompt fails here, even though a whitespace
                        // prompt still went through DetectIntent above.
                        if (string.IsNullOrWhiteSpace(config.AiPrompt))
                        {
                            throw Lanrera.Windows.WorkflowEngine.Core.WorkflowExecutionException.InvalidConfiguration(node.Id, InsightLocalizer.L("wf.compose.error.aiPromptMissing"));
                        }

                        // Availability is injected before ResolveTemplate runs over the whole
                        // string, so {{key}} tokens in the injected text are resolved too. The
                        // recipient guide is appended after resolution and is not
                        // template-processed.
                        var promptWithAvailability = composeManager.InjectAvailability(config.AiPrompt, context.Retrieve<string>("availability_text"));
                        var resolvedPrompt = context.ResolveTemplate(promptWithAvailability);
                        var promptWithGuide = composeManager.AppendRecipientGuide(resolvedPrompt, recipients, email.Email);
                        // The check uses the raw config prompt. If it already holds the
                        // web-content placeholder, the web block is not appended; the data-sheet
                        // block is appended in both cases.
                        var hasWebPlaceholder = WorkflowExecutionContext.HasWebContentPlaceholder(config.AiPrompt);
                        var composePrompt = promptWithGuide
                            + context.DataSheetPromptBlock(50)
                            + (hasWebPlaceholder ? string.Empty : context.WebContentPromptBlock(60000));
                        // Kept outside the switch so the completion log can report it.
                        composePromptLen = composePrompt.Length;
                        Serilog.Log.Debug(
                            "[ComposeMailExecutor] {Node} AI 프롬프트 {Len}자(지시 {PromptLen}자 + 데이터/웹 블록 {Extra}자, 웹 자리표시자={HasWeb}) 머리={Head} (run {Run})",
                            WorkflowRunTrace.NodeLabelDetail(node),
                            composePrompt.Length,
                            promptWithGuide.Length,
                            composePrompt.Length - promptWithGuide.Length,
                            hasWebPlaceholder,
                            LogPrivacy.Shape(promptWithGuide),
                            runTag);

                        // A non-null error code means no usable body; the code decides the logging
                        // and the exception below.
                        var (composedBody, composeError) = await composeManager.ComposeBodyAsync(composePrompt, email, intent, _ai, ct);
                        if (composeError != null)
                        {
                            // Cancellation is logged at Debug and not reported to the sensor.
                            // Every other code is logged as a Warning and counted as a compose
                            // failure.
                            if (composeError == "cancelled")
                            {
                                Serilog.Log.Debug("[ComposeMailExecutor] {Node} AI 본문 작성 취소({Reason}) — 실행 취소 · 노드 시간 초과(실패 아님) (run {Run})", nodeLabel, composeError, runTag);
                            }
                            else
                            {
                                Serilog.Log.Warning("[ComposeMailExecutor] {Node} AI 본문 작성 실패({Reason}) — 자리표시 본문으로 계속 가지 않고 노드 실패로 올린다 프롬프트 {Len}자 (run {Run})", nodeLabel, composeError, composePrompt.Length, runTag);
                                Lanrera.Windows.AppStatus.Sensors.WorkflowSensor.ComposeFailed(nameof(ComposeMailExecutor), "ai_compose");
                            }

                            // The error code maps to LlmCallError as follows. "empty_response"
                            // gets flag false, its own message key and no detail. "cancelled" and
                            // "consent_required" get flag false with the generic key. Any other
                            // code gets flag true, the generic key and itself as detail.
                            var callError = composeError == "empty_response"
                                ? new Lanrera.Windows.WorkflowEngine.Core.LlmCallError(composeError, false, "wf.compose.error.aiResponseEmpty", null)
                                : new Lanrera.Windows.WorkflowEngine.Core.LlmCallError(
                                    composeError,
                                    composeError != "cancelled" && composeError != "consent_required",
                                    "wf.compose.error.aiCallFailed",
                                    composeError);
                            // Throwing here skips every Store and ExtendGlobalLayer call; the
                            // finally block still disposes the manager.
                            throw Lanrera.Windows.WorkflowEngine.Core.WorkflowExecutionException.AiRequestFailed(node.Id, callError);
                        }

                        finalBody = composedBody;

                        // 제목은 원본 메일 제목·요약과 생성된 본문으로 따로 만든다.
                        var mailSummary = await WorkflowExecutionContextMailSummaryExtensions.MailSummaryTextAsync(context).ConfigureAwait(false);
                        // The subject prompt uses the cleaned subject, then the raw subject, then
                        // an empty string, followed by the mail summary. The generated body goes
                        // in as a separate argument.
                        var generatedSubject = await ComposeAITool.GenerateSubjectAsync(
                            "Original email subject: " + (email.CleanSubject ?? email.Subject ?? string.Empty)
                            + "\nOriginal email summary: " + mailSummary,
                            finalBody, _ai, ct);
                        // Subject fallback order is: the AI subject with the intent prefix; the
                        // thread's original subject; the localized "untitled" text. The second
                        // step needs a nonzero ThreadId and a non-blank subject.
                        if (!string.IsNullOrEmpty(generatedSubject))
                        {
                            finalSubject = ReplyForwardTool.ApplyIntentPrefix(generatedSubject, intent);
                            composeOrigin = "AI 생성";
                        }
                        else if (email.ThreadId != 0 && !string.IsNullOrWhiteSpace(email.Subject))
                        {
                            var originalCore = email.CleanSubject ?? email.Subject.Trim();
                            // With no detected intent, an inherited thread subject is still
                            // prefixed as a Reply.
                            var intentOrReply = intent == ReplyForwardIntent.None ? ReplyForwardIntent.Reply : intent;
                            finalSubject = ReplyForwardTool.ApplyIntentPrefix(originalCore, intentOrReply);
                            composeOrigin = "스레드 상속(AI 제목 빈 응답)";
                        }
                        else
                        {
                            finalSubject = InsightLocalizer.L("wf.compose.subject.untitled");
                            composeOrigin = "제목 없음 폴백(AI 제목 빈 응답 · 스레드 없음)";
                        }
                        break;
                    }
                    case ComposeMailMode.Manual:
                    {
                        // AI 호출 없이 템플릿을 결정적으로 치환해 작성한다. 빈 템플릿은 설정 오류로 올린다.
                        var subjectTemplate = (config.EmailSubjectTemplate ?? string.Empty).Trim();
                        if (subjectTemplate.Length == 0)
                        {
                            throw Lanrera.Windows.WorkflowEngine.Core.WorkflowExecutionException.InvalidConfiguration(node.Id, InsightLocalizer.L("wf.compose.error.manualSubjectEmpty"));
                        }
                        // CRLF and lone CR become \n before trimming, so the \n-based blank-line
                        // collapse in StripResidualPlaceholders also works on Windows-style
                        // templates. AI bodies are not normalized this way.
                        var bodyTemplate = (config.EmailBodyTemplate ?? string.Empty)
                            .Replace("\r\n", "\n").Replace('\r', '\n').Trim();
                        if (bodyTemplate.Length == 0)
                        {
                            throw Lanrera.Windows.WorkflowEngine.Core.WorkflowExecutionException.InvalidConfiguration(node.Id, InsightLocalizer.L("wf.compose.error.manualBodyEmpty"));
                        }
                        // Keys the context cannot fill stay as {{key}} here and are removed after
                        // the switch.
                        finalSubject = context.ResolveTemplate(subjectTemplate);
                        finalBody = context.ResolveTemplate(bodyTemplate);
                        composeOrigin = "직접 작성 템플릿";

                        break;
                    }
                    default:
                        // 방어 분기 — 알 수 없는 모드는 빈 본문·제목 없음으로 저장한다.
                        Serilog.Log.Warning(
                            "[ComposeMailExecutor] {Node} 알 수 없는 작성 모드 {Mode} — 빈 본문·제목 없음으로 저장 (run {Run})",
                            nodeLabel, mode.ToString(), runTag);
                        finalSubject = InsightLocalizer.L("wf.compose.subject.untitled");
                        finalBody = string.Empty;
                        composeOrigin = "알 수 없는 모드 폴백";
                        break;
                }

                // 치환되지 않고 남은 {{key}} 토큰이 수신자에게 원문 그대로 닿기 전에
                // 어떤 키가 남았는지 로그로 드러내고 제거한다.
                var leftoverTokens = WorkflowExecutionContext.LeftoverPlaceholderRegex
                    .Matches(finalSubject + "\n" + finalBody)
                    .Select(m => m.Value)
                    .Distinct(StringComparer.Ordinal)
                    .ToList();
                if (leftoverTokens.Count > 0)
                {
                    Serilog.Log.Warning(
                        "[ComposeMailExecutor] {Node} 못 채운 자리표시자 {Count}개 제거 — [{Tokens}] (상류 노드가 값을 안 냈다) (run {Run})",
                        nodeLabel, leftoverTokens.Count, WorkflowRunTrace.Clip(string.Join(", ", leftoverTokens), 300), runTag);
                }
                // Stripping runs after the warning so the log still shows which keys were missing.
                finalSubject = StripResidualPlaceholders(finalSubject);
                finalBody = StripResidualPlaceholders(finalBody);

                // composed_* and draft_* hold the same subject, body and recipient values.
                context.Store("composed_subject", finalSubject);
                context.Store("composed_body", finalBody);
                context.Store("composed_recipients", recipients);

                // The sender is the trigger email's account, stored as an empty string when
                // unknown.
                context.Store("composed_from", email.AccountEmail ?? string.Empty);
                // 발송 노드와 동일한 draft_* 별칭을 함께 저장한다.
                context.Store("draft_subject", finalSubject);
                context.Store("draft_body", finalBody);
                context.Store("draft_recipients", recipients);
                // 수신자 출처를 node.Id와 함께 저장한다.
                context.Store(RecipientsSourceKey, recipientSource);
                context.Store(RecipientsNodeKey, node.Id);
                context.Store(RecipientsConfigKnownKey, recipientsConfigKnown);
                // The sender account is stored only when configured; otherwise the key is left
                // unset.
                if (!string.IsNullOrEmpty(config.DraftAccountEmail))
                {
                    context.Store("authored_sender_account", config.DraftAccountEmail);
                }
                // 작성 의도(reply|forward|none)도 저장한다.
                context.Store("compose_intent", intent == ReplyForwardIntent.Reply ? "reply"
                    : intent == ReplyForwardIntent.Forward ? "forward" : "none");
                string? inReplyTo = null;
                IReadOnlyList<string> references = Array.Empty<string>();
                // Threading headers are produced only for Reply; Forward and None store neither
                // key.
                if (intent == ReplyForwardIntent.Reply)
                {
                    // in_reply_to is stored only when the trigger's Message-ID is known.
                    if (!string.IsNullOrEmpty(email.RfcMessageId))
                    {
                        inReplyTo = email.RfcMessageId;
                        context.Store("in_reply_to", inReplyTo);
                    }

                    // references is stored only when the chain is non-empty, typed as
                    // IReadOnlyList<string>.
                    var referencesChain = BuildReferencesChain(email);
                    if (referencesChain.Count > 0)
                    {
                        references = referencesChain;
                        context.Store("references", (IReadOnlyList<string>)referencesChain);
                    }
                }

                // 작성 결과를 전역 층에 올려 다음 노드가 이어받게 한다.
                var composedFields = new Dictionary<string, WorkflowDataValue>
                {
                    ["composed_subject"] = WorkflowDataValue.String(finalSubject),
                    ["composed_body"] = WorkflowDataValue.String(finalBody),
                    ["composed_recipients"] = WorkflowDataValue.StringArray(recipients),
                    [RecipientsSourceKey] = WorkflowDataValue.String(recipientSource),
                    [RecipientsNodeKey] = WorkflowDataValue.String(node.Id),
                    [RecipientsConfigKnownKey] = WorkflowDataValue.StringArray(recipientsConfigKnown),
                };
                // The optional global fields mirror the conditional Store calls above, so the
                // context and the global layer carry the same keys.
                if (inReplyTo != null)
                {
                    composedFields["in_reply_to"] = WorkflowDataValue.String(inReplyTo);
                }

                if (references.Count > 0)
                {
                    composedFields["references"] = WorkflowDataValue.StringArray(references);
                }

                if (!string.IsNullOrEmpty(config.DraftAccountEmail))
                {
                    composedFields["authored_sender_account"] = WorkflowDataValue.String(config.DraftAccountEmail);
                }

                // The global layer lets later nodes read the composed result.
                context.ExtendGlobalLayer(composedFields);

                // 작성 노드 결과 표시 — 수신자·제목·본문 3필드만 넣는다.
                var composeFields = new List<NodeOutcomeField>();
                // Empty recipients, subject or body are left out, so the outcome can carry zero to
                // three fields.
                if (recipients.Count > 0)
                {
                    composeFields.Add(new NodeOutcomeField("wf.outcome.mail.recipients",
                        new NodeOutcomeValue.StringList(recipients)));
                }

                if (finalSubject.Length > 0)
                {
                    composeFields.Add(new NodeOutcomeField("wf.outcome.mail.subject", new NodeOutcomeValue.Text(finalSubject)));
                }

                if (finalBody.Length > 0)
                {
                    composeFields.Add(new NodeOutcomeField("wf.outcome.mail.body", new NodeOutcomeValue.Markdown(finalBody)));
                }

                context.EmitOutcome(node, NodeOutcomeKind.DraftMail, composeFields);

                // 종료 로그 1줄 — 최종 제목·수신자·작성 출처·본문 길이·프롬프트 길이·답장 헤더.
                Serilog.Log.Information(
                    "[ComposeMailExecutor] {Node} 작성 완료 — 모드={Mode} 의도={Intent} 수신자 {Count}명 [{Rcpts}] 수신자출처={RcptSrc} AI자리표시 {AiPh}개 제목={Subject} 제목출처={SubjectSrc} 본문 {BodyLen}자 프롬프트 {PromptLen}자 답장헤더={Reply} 발신선택={Sender} 잔여토큰 {Residual}개 (run {Run})",
                    nodeLabel,
                    mode.ToString(),
                    intent.ToString(),
                    recipients.Count,
                    WorkflowRunTrace.Clip(WorkflowRunTrace.MaskEmails(string.Join(", ", recipients)), 300),
                    recipientSource,
                    resolvedRecipients.AiPlaceholders,
                    LogPrivacy.Shape(finalSubject),
                    composeOrigin,
                    finalBody.Length,
                    composePromptLen,
                    inReplyTo == null ? "없음" : $"in-reply-to + refs {references.Count}",
                    string.IsNullOrEmpty(config.DraftAccountEmail) ? "(없음 — 발송 노드가 정함)" : WorkflowRunTrace.MaskEmails(config.DraftAccountEmail),
                    leftoverTokens.Count,
                    runTag);
                // Reached only when no exception was thrown; disposal happens in finally either
                // way.
                return NodeExecutionResult.ContinueResult;
            }
            finally
            {
                ((IDisposable)composeManager).Dispose();
            }
        }


        // ─── 자리표시자 정리 ───

        // 남은 {{token}}을 지우고(ResolveTemplate과 동일 LeftoverPlaceholderRegex),
        // 줄 끝 공백과 3줄 이상 연속 빈 줄을 정리한다.
        private static string StripResidualPlaceholders(string s)
        {
            // Text without "{{" is returned untouched, with no trimming or whitespace cleanup.
            if (string.IsNullOrEmpty(s) || !s.Contains("{{"))
            {
                return s;
            }

            // Trace: "Hello {{name}} \nThanks" becomes "Hello  \nThanks" after token removal, then
            // "Hello\nThanks" after the trailing-space pass. Runs of three or more newlines
            // collapse to two, and the result is trimmed.
            var cleaned = WorkflowExecutionContext.LeftoverPlaceholderRegex.Replace(s, string.Empty);
            cleaned = System.Text.RegularExpressions.Regex.Replace(cleaned, "[ \\t]+\\n", "\n");
            cleaned = System.Text.RegularExpressions.Regex.Replace(cleaned, "\\n{3,}", "\n\n");
            return cleaned.Trim();
        }

        /// <summary>
        /// 작성할 메일의 수신자 목록을 정한다(설정 → 추천 수신자 순).
        /// </summary>
        public static IReadOnlyList<string> ResolveRecipients(
            ReplyForwardIntent intent,
            EmailEntitySnapshot email,
            WorkflowNodeConfig config,
            WorkflowExecutionContext context)
        {
            // Thin wrapper that drops the source, ConfigKnown and placeholder count.
            return ResolveRecipientsWithSource(intent, email, config, context).Recipients;
        }

        /// <summary>
        /// 위 ResolveRecipients와 같은 수신자 체인 + 출처 — 출처는 사용자가 설정한 수신자와
        /// 추천·자리표시자로 채운 수신자를 구분하는 근거다(context에도 저장한다).
        /// </summary>
        public static ComposeRecipients ResolveRecipientsWithSource(
            ReplyForwardIntent intent,
            EmailEntitySnapshot email,
            WorkflowNodeConfig config,
            WorkflowExecutionContext context)
        {
            // Each configured entry is template-resolved. A null config list stays null rather
            // than becoming empty before it reaches ComposeRecipientTool.
            List<string>? configRecipients = null;
            if (config.RecipientEmails != null)
            {
                configRecipients = config.RecipientEmails.Select(context.ResolveTemplate).ToList();
            }

            var resolved = ComposeRecipientTool.ResolveWithSource(
                intent,
                configRecipients,
                email.Email,   // 원문(트리거) 메일의 From 주소
                context.Retrieve<IReadOnlyList<string>?>("suggested_recipients"),
                email.Email);

            // Only NodeConfig results are post-processed; other sources come back exactly as the
            // tool produced them.
            if (resolved.Source != ComposeRecipientSource.NodeConfig)
            {
                return resolved;
            }

            // 설정의 한 칸에 여러 주소가 적혀 와도 구분해 남긴다.
            var split = Lanrera.Windows.WorkflowEngine.Core.EmailTool.SplitAddressList(resolved.Recipients);
            if (split.Count > 0)
            {
                resolved = resolved with { Recipients = split };
            }

            // 에이전트가 채운 수신자(AgentWrittenRecipients)를 제외한 결정적 설정 수신자로 출처를 판단한다.
            var agentWritten = config.AgentWrittenRecipients is { Count: > 0 }
                ? new HashSet<string>(config.AgentWrittenRecipients, StringComparer.Ordinal)
                : null;
            // Agent-written entries are removed from the raw, unresolved config using ordinal
            // comparison. When there are none, the whole config counts as deterministic.
            var deterministicConfig = agentWritten == null
                ? config.RecipientEmails
                : config.RecipientEmails == null
                    ? null
                    : (from r in config.RecipientEmails where !agentWritten.Contains(r) select r).ToList();
            // Counts the agent-written entries; for example, 3 configured with 1 agent-written
            // gives 1.
            var configSizeDelta = (config.RecipientEmails?.Count ?? 0) - (deterministicConfig?.Count ?? 0);
            // The deterministic entries are checked against the workflow's API mapping variables
            // to find AI placeholders and upstream-recipient use.
            var disposition = RecipientPlaceholderOrigins.Inspect(deterministicConfig, RecipientPlaceholderOrigins.ApiMappingVariables(context.Workflow));
            // With no AI placeholders and no agent entries, the source stays NodeConfig and
            // ConfigKnown is the normalized recipient list.
            if (disposition.AiPlaceholders == 0 && configSizeDelta == 0)
            {
                return resolved with { ConfigKnown = NormalizedAddresses(resolved.Recipients) };
            }

            // Otherwise Recipients is kept, but the source becomes Suggested. ConfigKnown gets
            // only the resolved, normalized non-AI entries.
            var healthy = new List<string>(NormalizedAddresses(
                disposition.WithoutAi.Select(context.ResolveTemplate)));
            // Upstream addresses are appended in order, skipping any already present by ordinal
            // match.
            if (disposition.UsesUpstreamRecipients
                && context.Retrieve(RecipientsConfigKnownKey) is IReadOnlyList<string> upstreamKnown)
            {
                // 상류 COMPOSE_MAIL이 저장해 둔 결정적 설정 주소만 합류한다.
                foreach (var addr in NormalizedAddresses(upstreamKnown))
                {
                    if (!healthy.Contains(addr, StringComparer.Ordinal))
                    {
                        healthy.Add(addr);
                    }
                }
            }

            // AiPlaceholders adds the agent-written count. For example, 1 AI placeholder plus 1
            // agent entry reports 2.
            return resolved with
            {
                Source = ComposeRecipientSource.Suggested,
                ConfigKnown = healthy,
                AiPlaceholders = disposition.AiPlaceholders + configSizeDelta,
            };
        }

        /// <summary>주소 목록을 분류해 정규화된 주소만 돌려준다.</summary>
        private static IReadOnlyList<string> NormalizedAddresses(IEnumerable<string> entries)
        {
            // Returns the Address of each entry Classify yields, in its order, with a
            // KnownAddresses built only from the boolean argument.
            return Lanrera.Windows.WorkflowEngine.Core.FirstTimeRecipientTool
                .Classify(entries, Lanrera.Windows.WorkflowEngine.Core.KnownAddresses.From(null, null, null, null, true))
                .Select(v => v.Address)
                .ToList();
        }

        /// <summary>
        /// 프롬프트의 키워드로 의도를 감지한다. ReplyForwardTool.DetectIntent에 위임한다.
        /// </summary>
        public static ReplyForwardIntent DetectIntent(string? prompt)
        {
            return ReplyForwardTool.DetectIntent(prompt);
        }

        /// <summary>
        /// 답장 생성이 이어받을 메일 스레드 참조(References) 체인을 만든다. 원본 메일이 이미 쌓은 References를 먼저 싣고
        /// 원본 Message-ID를 맨 뒤에 붙인다 — 메일 클라이언트가 답장을 같은 대화에 엮는 방식과 같다.
        /// 원본의 References가 비어 있으면 [원본 Message-ID]만 돌려준다. Message-ID를 모르면 빈 목록.
        /// </summary>
        public static List<string> BuildReferencesChain(EmailEntitySnapshot snapshot)
        {
            // The original References are copied first and the trimmed Message-ID is appended
            // unless already present. For example, [a, b] with " c " gives [a, b, c]; with "b" it
            // stays [a, b].
            var chain = snapshot.ReferencesMessageIds.ToList();
            if (!string.IsNullOrWhiteSpace(snapshot.RfcMessageId) && !chain.Contains(snapshot.RfcMessageId.Trim()))
            {
                chain.Add(snapshot.RfcMessageId.Trim());
            }

            return chain;
        }
    }
}
