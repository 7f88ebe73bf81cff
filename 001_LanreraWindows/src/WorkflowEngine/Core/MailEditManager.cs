/*
 * Carries out the mail edit node: it maps configured actions and labels to tool inputs, runs the
 * mailbox actions in a safe order, and rewrites the body either by AI or by watermark and token
 * substitution. Handles are tracked under a lock. Sync and async dispose both reach CancelCore,
 * which releases every handle still recorded. ApplyActionsAsync depends on DispatchOrder to pick
 * and order the actions to run, then returns the results in the original config order. The body
 * paths return an EditResult, and on AI failure they fall back to the loaded original body with a
 * failure reason attached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lanrera.Windows.Insights;
using Lanrera.Windows.WorkflowEngine.Config;
using Lanrera.Windows.WorkflowEngine.Executors;
using Serilog;

namespace Lanrera.Windows.WorkflowEngine.Core
{
    public sealed class MailEditManager : INodeToolManager, IAsyncDisposable, INodeToolOutputKeys<MailEditManager>, IDisposable
    {
        private readonly object _lock = new object();
        private readonly List<MailEditToolHandle> _liveHandles = new List<MailEditToolHandle>();

        public static IReadOnlySet<string> PublicOutputKeys { get; } =
            new HashSet<string>(StringComparer.Ordinal)
            {
                "mail_edit_actions",
                "mail_edit_body",
                "mail_edit_body_html",
                "mail_edit_mode",
                "mail_edit_labels"
            };

        public BackpressurePolicy StreamBackpressure => BackpressurePolicy.OnCancel;

        public ValueTask<IToolHandle> AcquireAsync(string toolName)
        {
            var handle = new MailEditToolHandle(toolName);
            lock (_lock)
            {
                _liveHandles.Add(handle);
            }

            return ValueTask.FromResult<IToolHandle>(handle);
        }

        public ValueTask CancelAsync()
        {
            CancelCore();
            return ValueTask.CompletedTask;
        }

        public ValueTask DisposeAsync() => CancelAsync();

        public void Dispose() => CancelCore();

        private void CancelCore()
        {
            List<MailEditToolHandle> toCancel;
            lock (_lock)
            {
                // Copies the handles and clears the list inside the lock, then releases them
                // outside it. A second cancel or dispose therefore finds nothing to release.
                toCancel = new List<MailEditToolHandle>(_liveHandles);
                _liveHandles.Clear();
            }

            foreach (var handle in toCancel)
            {
                handle.Release();
            }
        }

        /// <summary>
        /// Null or empty input gives an empty array. Otherwise each action's Type is kept in order.
        /// </summary>
        public IReadOnlyList<MailEditActionType> MapToToolActions(IReadOnlyList<MailEditAction>? actions)
            => actions is { Count: > 0 }
                ? actions.Select(a => a.Type).ToList()
                : Array.Empty<MailEditActionType>();

        /// <summary>
        /// Null list elements are passed on as null names, and NormalizeLabelNames decides what to
        /// do with them.
        /// </summary>
        public IReadOnlyList<string> MapToLabelNames(IReadOnlyList<MailEditLabel>? labels)
            => labels is { Count: > 0 }
                ? MailboxTool.NormalizeLabelNames(labels.Select(l => l?.Name))
                : Array.Empty<string>();

        public MailEditTargetExtractTool.Target ExtractTarget(EmailEntitySnapshot snapshot)
            => MailEditTargetExtractTool.Extract(snapshot);

        public async Task<IReadOnlyList<string>> ApplyActionsAsync(
            IReadOnlyList<MailEditActionType> actions,
            string emailId,
            IWorkflowMailboxCommands commands,
            string? accountEmail = null,
            ReadTrackingRecorder? readTracking = null,
            string? readTrackingSource = "workflow",
            CancellationToken ct = default)
        {
            // Results are stored by each action's original index, not by the order it runs in. The
            // returned list therefore follows config order even though archive toggles run last.
            var labels = new string?[actions.Count];
            foreach (var i in DispatchOrder(actions))
            {
                // Actions are awaited one after another, so each mailbox change finishes before
                // the next one starts.
                labels[i] = await MailboxTool.PerformAsync(
                    actions[i],
                    emailId,
                    commands,
                    emailId,
                    accountEmail,
                    readTracking,
                    readTrackingSource,
                    ct).ConfigureAwait(false);
            }

            var applied = new List<string>(actions.Count);
            // Actions that DispatchOrder skipped, and actions whose tool returned null, leave a
            // null slot here and are left out of the result.
            foreach (var label in labels)
            {
                if (label is not null)
                {
                    applied.Add(label);
                }
            }

            return applied;
        }

        /// <summary>
        /// 작업 디스패치 순서 — 보관 토글(보관/보관 해제)이 아닌 작업은 설정 배열 순서대로 먼저 두고,
        /// 보관 토글은 그 뒤에 둔다. 설정 순서상 뒤에 휴지통/스팸 작업이 있는 토글은 호출하지 않는다.
        /// </summary>
        /// <returns>실행할 작업의 인덱스.</returns>
        private static List<int> DispatchOrder(IReadOnlyList<MailEditActionType> actions)
        {
            static bool IsArchiveToggle(MailEditActionType t) =>
                t == MailEditActionType.Archive || t == MailEditActionType.Unarchive;

            static bool IsLeavingMove(MailEditActionType t) =>
                t == MailEditActionType.MoveToTrash || t == MailEditActionType.MarkSpam;

            // Example: [Unarchive, MarkSpam, Archive] gives [1, 2]. Index 0 is skipped because
            // MarkSpam follows it. Index 2 has no trash or spam move after it, so it is added
            // after the non-toggles.
            var order = new List<int>(actions.Count);
            var toggles = new List<int>();
            for (var i = 0; i < actions.Count; i++)
            {
                if (IsArchiveToggle(actions[i]))
                {
                    toggles.Add(i);
                    continue;
                }
                order.Add(i);
            }

            foreach (var i in toggles)
            {
                var later = -1;
                // Only actions after the toggle are checked. A trash or spam move that comes
                // before it does not cancel it.
                for (var j = i + 1; j < actions.Count; j++)
                {
                    if (IsLeavingMove(actions[j]))
                    {
                        later = j;
                        break;
                    }
                }

                if (later >= 0)
                {
                    Log.Information(
                        "[MailEditManager] {Action} 건너뜀 — 설정 순서상 뒤에 {Later} 가 있어 메일의 마지막 위치가 그쪽이다",
                        actions[i],
                        actions[later]);
                    continue;
                }

                order.Add(i);
            }

            return order;
        }

        public Task<WorkflowLabelApplyResult> ApplyLabelsAsync(
            IReadOnlyList<string?> labelNames,
            string emailId,
            IWorkflowMailboxCommands commands,
            CancellationToken ct = default)
            => MailboxTool.AddLabelsAsync(labelNames, emailId, commands, ct);

        public sealed record EditResult(string Plain, string Html, string? FailureReason = null);

        public async Task<EditResult> RunAIReworkRecipeAsync(
            IWorkflowAiClient ai,
            string? plainBody,
            string? htmlBody,
            string prompt,
            EmailEntitySnapshot emailContext,
            CancellationToken ct = default)
        {
            var outcome = await ai.RequestBodyReworkOutcomeAsync(
                prompt, emailContext, ct).ConfigureAwait(false);
            // Cancellation is logged at debug level and any other failure as a warning. Either way
            // the code goes on and checks the text.
            if (outcome.FailureReason is { } reworkFailure)
            {
                if (reworkFailure == "cancelled")
                    Log.Debug("[MailEditManager] 본문 재가공 취소({Reason}) — 호출이 취소돼 응답을 기다리지 않았다(실패 아님) · 원문 유지", reworkFailure);
                else
                    Log.Warning("[MailEditManager] 본문 재가공 실패({Reason}) — 원문 유지, 실패로 표시", reworkFailure);
            }
            // A whitespace-only reply counts as empty.
            var response = outcome.TextOrEmpty.Trim();
            if (response.Length == 0)
            {
                var fallback = MailBodyLoadTool.Load(plainBody, htmlBody);
                // Falls back to the original loaded body. When the AI reported no reason, the
                // reason is set to "empty_response".
                return new EditResult(fallback.Plain, fallback.Html, outcome.FailureReason ?? "empty_response");
            }

            // When the reply has text, no failure reason is set, even if one was reported. The raw
            // reply becomes the Html and a stripped copy becomes the Plain.
            return new EditResult(HTMLTool.Strip(response, HtmlStripOptions.MacOSCanonical), response);
        }

        public EditResult RunEditRecipe(
            string? plainBody,
            string? htmlBody,
            string? watermark,
            WatermarkPosition position = WatermarkPosition.Prepend,
            IReadOnlyDictionary<string, string>? tokens = null,
            DateTime? at = null)
        {
            // Only the plain text is edited. The loaded Html is returned unchanged.
            var body = MailBodyLoadTool.Load(plainBody, htmlBody);
            var text = body.Plain;
            if (!string.IsNullOrEmpty(watermark))
            {
                text = BodyWatermarkTool.Apply(text, watermark!, position, at);
            }

            // Substitution runs after the watermark is added, so tokens inside the watermark are
            // replaced as well.
            text = BodyTokenInsertTool.Substitute(text, tokens);

            return new EditResult(text, body.Html);
        }

        public Task<bool> TrackActionAsync(
            string emailId,
            string? accountEmail,
            string source,
            string? actionType = null,
            ReadTrackingRecorder? recorder = null,
            CancellationToken ct = default)
            => MailEditReadTrackingTool.RecordAsync(emailId, accountEmail, source, actionType, recorder, ct);
    }

    public sealed class MailEditToolHandle : IToolHandle
    {
        public string ToolName { get; }

        /// <summary>
        /// Set by Release or Dispose. Calling either one again leaves it true.
        /// </summary>
        public bool IsReleased { get; private set; }

        internal MailEditToolHandle(string toolName)
        {
            ToolName = toolName;
        }

        public void Release()
        {
            IsReleased = true;
        }

        public void Dispose() => Release();
    }
}
