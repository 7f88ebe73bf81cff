/*
 * Builds the values a workflow needs to pause at a human-approval step: the question shown to the
 * user, a summary of the run so far, the body, the attachments and a merged action record. Most
 * members pass straight through to one static tool each, so this class is one entry point for
 * those tools. PlanSuspend is the only member with its own logic. It turns a run and node into a
 * checkpoint id and a set of string store entries keyed by the constants declared here.
 */
using System;
using System.Collections.Generic;
using Lanrera.Windows.WorkflowEngine.Executors;
using Lanrera.Windows.Views.Workflow.Model;

namespace Lanrera.Windows.WorkflowEngine.Core
{
    public sealed class HumanApprovalManager
    {
        public const string DraftAccountKey = "approval_draft_account";
        public const string DraftRowKey = "approval_draft_row";
        public const string OriginTriggerEmailIdKey = "approval_origin_email_id";
        public const string SuspendedNodeIdKey = "suspended_node_id";
        public const string SuspendedQuestionKey = "suspended_question";
        public const string SuspendedApprovalModeKey = "suspended_approval_mode";
        public const string SuspendedTimeoutHoursKey = "suspended_timeout_hours";
        public const int DefaultTimeoutHours = 24;

        /// <summary>
        /// Uses ordinal comparison, so key lookups are case-sensitive. The set holds the suspend
        /// and draft key constants along with literal output names that have no constant of their
        /// own.
        /// </summary>
        public static readonly IReadOnlySet<string> PublicOutputKeys =
            new HashSet<string>(StringComparer.Ordinal)
            {
                "approval_draft_recipients",
                "approval_draft_subject",
                "approval_process_summary",
                "draft_id",
                DraftAccountKey,
                DraftRowKey,
                "proposal_button_color",
                "proposal_button_name",
                SuspendedApprovalModeKey,
                SuspendedNodeIdKey,
                SuspendedQuestionKey,
                SuspendedTimeoutHoursKey
            };

        public string ResolveQuestion(
            HumanApprovalMode mode,
            string? draftSubject = null,
            string? buttonName = null)
            => ApprovalQuestionTool.Resolve(mode, draftSubject, buttonName);

        public string DraftReviewQuestion(string subject) => ResolveQuestion(HumanApprovalMode.DraftReview, subject);

        /// <summary>
        /// A configured question is used whenever it is non-null, even an empty string. Only a null
        /// value falls back to the AiProposal question built from the button name.
        /// </summary>
        public string AiProposalQuestion(string? configQuestion, string buttonName)
            => configQuestion ?? ResolveQuestion(HumanApprovalMode.AiProposal, buttonName: buttonName);

        public string BuildProcessSummary(IReadOnlyList<NodeExecutionEntry> entries)
            => ProcessSummaryTool.Summarize(entries);

        internal ApprovalBodyHTMLTool.Normalized NormalizeBody(string? body)
            => ApprovalBodyHTMLTool.Normalize(body);

        public IReadOnlyList<Uri> CollectAttachments(
            string? resultPath,
            IReadOnlyList<string>? savedFilePaths = null)
            => ApprovalAttachmentTool.Collect(resultPath, savedFilePaths);

        /// <summary>
        /// Every argument is forwarded in the same order to ApprovalActionRecordTool.MergedJson,
        /// and its JSON string is returned unchanged. The existing action JSON may be null.
        /// </summary>
        public string MergeApprovalAction(
            string? existingActionJson,
            string runId,
            HumanApprovalMode mode,
            string question,
            string processSummary,
            string? draftId = null,
            string? buttonName = null,
            string? buttonColor = null,
            string? draftSubject = null,
            string? draftBody = null,
            IReadOnlyList<string>? draftRecipients = null,
            string? scheduleTitle = null,
            string? scheduleDate = null,
            string? scheduleCalendar = null,
            string? actionType = null,
            IReadOnlyList<NodeOutcome>? nodeOutcomes = null)
            => ApprovalActionRecordTool.MergedJson(
                existingActionJson,
                runId,
                mode,
                question,
                processSummary,
                draftId,
                buttonName,
                buttonColor,
                draftSubject,
                draftBody,
                draftRecipients,
                scheduleTitle,
                scheduleDate,
                scheduleCalendar,
                actionType,
                nodeOutcomes);

        public SuspendPlan PlanSuspend(
            string runId,
            string nodeId,
            HumanApprovalMode mode,
            string question,
            int? timeoutHours = null)
        {
            // For example, runId "r1" and nodeId "n2" give the id "suspend-r1-n2".
            var checkpointId = "suspend-" + runId + "-" + nodeId;
            var storeValues = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                [SuspendedNodeIdKey] = nodeId,
                [SuspendedQuestionKey] = question,
                [SuspendedApprovalModeKey] = mode.RawValue(),
                [SuspendedTimeoutHoursKey] = (timeoutHours ?? DefaultTimeoutHours)
                    .ToString(System.Globalization.CultureInfo.InvariantCulture)
            };
            return new SuspendPlan(checkpointId, storeValues);
        }

        /// <summary>
        /// The suspend request, as values: the checkpoint id
        /// (<c>"suspend-{runId}-{nodeId}"</c>) and the store entries.
        /// </summary>
        public readonly record struct SuspendPlan(
            string CheckpointId,
            IReadOnlyDictionary<string, string> StoreValues);
    }
}
