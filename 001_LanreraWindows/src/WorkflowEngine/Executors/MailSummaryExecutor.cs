/*
 * Summarises the mail that triggered the workflow, using AI through the workflow's own summary
 * manager. It stores the summary text, the received date and several structured lists, serialized
 * to JSON strings, in the execution context for later nodes. Afterwards it records whether the
 * summary's language matches the mail body's language, and emits a result card with the subject
 * and the summary. Failures in JSON serialization or in the language check never stop the node.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Lanrera.Windows.Core;
using Lanrera.Windows.EmailLogic;
using Lanrera.Windows.Calendar;

using Lanrera.Windows.WorkflowEngine;
using Lanrera.Windows.WorkflowEngine.Core;
using Lanrera.Windows.ViewModels;
using Serilog;
using Lanrera.Windows.WorkflowEngine.Config;
using Lanrera.Windows.Views.Workflow.Model;

namespace Lanrera.Windows.WorkflowEngine.Executors
{
    public sealed class MailSummaryExecutor : INodeExecutor
    {
        private readonly IWorkflowAiClient _ai;

        public MailSummaryExecutor(IWorkflowAiClient ai)
        {
            _ai = ai;
        }

        public async Task<NodeExecutionResult> ExecuteAsync(
            WorkflowNode node,
            WorkflowExecutionContext context,
            CancellationToken ct = default)
        {
            // The observation scope is tagged with the run id and disposed when the method
            // returns, so the language checks below are recorded inside it.
            using var _obs = AiObservation.Use("mail_summary", run: context.RunId);
            var email = context.PrivilegedTriggerEmail(WorkflowNodeType.ActionMailSummary);
            var emailId = email.Id;
            // Without a trigger mail id, the node continues but stores no summary keys, so later
            // nodes that read "summary" find nothing from this node.
            if (string.IsNullOrEmpty(emailId))
            {
                Log.Warning("[MailSummaryExecutor] 트리거 메일 id 없음 — 요약 스킵");
                return NodeExecutionResult.ContinueResult;
            }

            // 워크플로별 요약 매니저.
            var mgr = MailSummaryManagerRegistry.Shared.Manager(context.Workflow.Id);
            Log.Debug("[MailSummaryExecutor] 요약 시작 (emailId: {EmailId})", emailId);
            // The manager comes from a shared registry keyed by workflow id, so each workflow uses
            // its own manager across runs.
            var report = await mgr.RunMailSummaryAsync(emailId, email, _ai, ct).ConfigureAwait(false);
            // The language check runs before anything is stored, and it cannot throw, so storing
            // and the card always follow a successful summary.
            CheckSummaryLanguage(email, report.Summary, context.RunId);

            context.Store("summary", report.Summary);
            context.Store("received_date", report.ReceivedDate);
            // 이하 구조화 항목 — JSON 직렬화 문자열로 저장한다.
            context.Store("schedules", JsonString(report.Schedules));
            // A list that fails to serialize is stored as an empty string rather than aborting the
            // node, so readers must handle "" as well as JSON.
            context.Store("attachments", JsonString(report.Attachments));
            context.Store("reply_requests", JsonString(report.ReplyRequests));
            context.Store("action_items", JsonString(report.ActionItems));
            context.Store("recipient_hints", JsonString(report.RecipientHints));
            context.Store("entities", JsonString(report.Entities));
            Log.Debug(
                "[MailSummaryExecutor] 요약 완료 (schedules: {S}, attachments: {A}, replyRequests: {R})",
                report.Schedules.Count, report.Attachments.Count, report.ReplyRequests.Count);
            // 결과 카드 항목. 요약 본문은 markdown으로 표시한다.
            var fields = new List<NodeOutcomeField>();
            // Each field is added only when its text is non-empty. With both empty, the card is
            // still emitted with no fields.
            if (!string.IsNullOrEmpty(email.Subject))
            {
                fields.Add(new NodeOutcomeField("wf.outcome.summary.subject", new NodeOutcomeValue.Text(email.Subject)));
            }
            if (!string.IsNullOrEmpty(report.Summary))
            {
                fields.Add(new NodeOutcomeField("wf.outcome.summary.text", new NodeOutcomeValue.Markdown(report.Summary)));
            }
            context.EmitOutcome(node, NodeOutcomeKind.MailSummary, fields);
            return NodeExecutionResult.ContinueResult;
        }

        /// <summary>
        /// 요약 언어 점검 — 요약이 본문 언어와 맞는지 보고 결과를 관측 기록에 남긴다.
        /// 어긋난 언어가 응답 언어 설정과 같으면 규칙 충돌로 기록한다.
        /// </summary>
        private static void CheckSummaryLanguage(EmailEntitySnapshot email, string summary, string runId)
        {
            try
            {
                // The check is skipped, and marked skipped, when the summary is blank or either
                // text is not language-checkable. Both sides must be checkable before their
                // languages are compared.
                if (string.IsNullOrWhiteSpace(summary)
                    || !AiObservation.LangCheckable("mail_summary", email.BodyTextForAi)
                    || !AiObservation.LangCheckable("mail_summary", summary))
                {
                    AiObservation.CheckSkipped("mail_summary", "lang.match");
                    return;
                }
                var source = AiObservation.LangOf(email.BodyTextForAi);
                var output = AiObservation.LangOf(summary);
                // Matching languages pass. Only a mismatch goes on to the response-language
                // comparison.
                if (!AiObservation.LangConflicts(source, output))
                {
                    AiObservation.CheckPassed("mail_summary", "lang.match");
                    return;
                }
                // The response language set for "compose" is compared with the summary's language.
                // If the summary followed that setting instead of the body's language, the failure
                // is tagged "ai.guide" as a rule conflict.
                var directed = WorkflowAiClient.ResolveResponseLanguage("compose");
                if (AiObservation.ExpectedLang(directed) == output)
                {
                    // 출력이 응답 언어 설정을 따랐다 — 규칙 충돌로 기록한다.
                    AiObservation.CheckFailed("mail_summary", "lang.match", source, output,
                        "ai.guide", "규칙 충돌 · 서버 응답 언어 지시", runId);
                }
                else
                {
                    // A mismatch that does not match the configured response language is recorded
                    // with no cause tag.
                    AiObservation.CheckFailed("mail_summary", "lang.match", source, output, null, null, runId);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Uses the summary manager's JSON options, so stored strings match that manager's
        /// serialization format. Any exception yields an empty string.
        /// </summary>
        private static string JsonString<T>(T value)
        {
            try
            {
                return JsonSerializer.Serialize(value, MailSummaryManager.JsonOptions);
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }
    }
}
