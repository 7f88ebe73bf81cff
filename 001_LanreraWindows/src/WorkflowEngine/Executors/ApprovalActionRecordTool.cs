/*
 * Merges the context of a human-approval gate into an e-mail action. It keeps one ApprovalRecord
 * per run ID and mirrors the record just written into the action's flat Approval* fields.
 * MergedJson parses the existing action JSON, or starts from an empty action, then calls Merge and
 * serializes the result. Merge edits a copy made by CloneAction and clones of its records, not the
 * objects passed in.
 */
using System.Text.Json;
using Lanrera.Windows.AiProposal.Models;
using Lanrera.Windows.Views.Workflow.Model;
using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Windows.WorkflowEngine.Executors;

/// <summary>
/// 인간 승인 게이트의 실행 맥락을 메일 액션(`actionJson`)의 승인 기록 목록에 실행 ID별로 머지하고,
/// 최신 기록을 액션의 Approval* 필드에도 반영하는 도구.
/// </summary>
public static class ApprovalActionRecordTool
{
    /// <summary>
    /// 기존 액션을 복제하고, 같은 실행 ID의 승인 기록을 갱신(없으면 추가)한 결과를 돌려준다.
    /// </summary>
    public static EmailAction Merge(
        EmailAction existing,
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
    {
        // CloneAction copies only the approval fields, Extra and Approvals. No other EmailAction
        // member is carried into the returned action.
        var combined = CloneAction(existing);

        // 실행 ID는 앞의 '/' 없이 저장한다.
        var bare = runId.StartsWith('/') ? runId[1..] : runId;

        // Records with an empty RunId are dropped here, so they vanish from the merged action. The
        // rest are cloned so that editing them leaves the input untouched.
        var records = combined.ApprovalRecords
            .Where(r => r.RunId.Length > 0).Select(r => r.Clone()).ToList();

        // 같은 실행의 기록('/' 유무 무관)을 찾고, 없으면 새로 추가한다.
        var record = records.FirstOrDefault(r => r.RunId == bare || r.RunId == "/" + bare);
        // Matching accepts a stored ID with or without the leading slash. For example, runId "/r1"
        // becomes bare "r1", still matches a stored "/r1", and that record is rewritten to "r1"
        // just below.
        if (record == null)
        {
            record = new ApprovalRecord { RunId = bare };
            records.Add(record);
        }

        // The ID is normalized even for a matched record, so each merged record ends up stored
        // without the slash.
        record.RunId = bare;
        // Mode, question and summary always overwrite, even with empty strings. The optional
        // fields further down only overwrite when a value is given, so earlier values survive a
        // partial update.
        record.Mode = mode.RawValue();
        record.Question = question;
        record.ProcessSummary = processSummary;
        // DraftReview keeps the previous DraftId when draftId is null. AiProposal always assigns
        // both button fields, so null arguments clear them. Any other mode touches neither.
        switch (mode)
        {
            case HumanApprovalMode.DraftReview: if (draftId != null) record.DraftId = draftId; break;
            case HumanApprovalMode.AiProposal:
                record.ButtonName = buttonName;
                record.ButtonColor = buttonColor;
                break;
        }
        // Empty strings and empty lists count as not given and keep whatever the record already
        // holds.
        if (!string.IsNullOrEmpty(draftSubject)) record.DraftSubject = draftSubject;
        if (!string.IsNullOrEmpty(draftBody)) record.DraftBody = draftBody;
        if (draftRecipients is { Count: > 0 }) record.DraftRecipients = draftRecipients;
        if (!string.IsNullOrEmpty(scheduleTitle)) record.ScheduleTitle = scheduleTitle;
        if (!string.IsNullOrEmpty(scheduleDate)) record.ScheduleDate = scheduleDate;
        if (!string.IsNullOrEmpty(scheduleCalendar)) record.ScheduleCalendar = scheduleCalendar;
        if (!string.IsNullOrEmpty(actionType)) record.ActionType = actionType;
        // NodeOutcomes lives only on the record; no flat Approval* field mirrors it.
        if (nodeOutcomes is { Count: > 0 }) record.NodeOutcomes = nodeOutcomes;

        // 최신 기록을 액션의 단일 필드에도 반영한다.
        combined.Approvals = records;
        // The flat fields describe the record just merged, which is not necessarily the last entry
        // in the list, because an updated record keeps its list position.
        combined.ApprovalRunId = bare;
        combined.ApprovalMode = record.Mode;
        combined.ApprovalQuestion = record.Question;
        combined.ApprovalProcessSummary = record.ProcessSummary;
        combined.ApprovalDraftId = record.DraftId;
        combined.ApprovalButtonName = record.ButtonName;
        combined.ApprovalButtonColor = record.ButtonColor;
        combined.ApprovalDraftSubject = record.DraftSubject;
        combined.ApprovalDraftBody = record.DraftBody;
        combined.ApprovalDraftRecipients = record.DraftRecipients;
        combined.ApprovalScheduleTitle = record.ScheduleTitle;
        combined.ApprovalScheduleDate = record.ScheduleDate;
        combined.ApprovalScheduleCalendar = record.ScheduleCalendar;
        combined.ApprovalActionType = record.ActionType;
        // The returned action is a new object. Callers must store or serialize it, as MergedJson
        // does, for the merge to persist.
        return combined;
    }

    /// <summary>액션의 승인 필드·Extra·승인 기록을 복제한다.</summary>
    private static EmailAction CloneAction(EmailAction src)
        => new()
        {
            ApprovalRunId = src.ApprovalRunId,
            ApprovalMode = src.ApprovalMode,
            ApprovalQuestion = src.ApprovalQuestion,
            ApprovalProcessSummary = src.ApprovalProcessSummary,
            ApprovalDraftId = src.ApprovalDraftId,
            ApprovalButtonName = src.ApprovalButtonName,
            ApprovalButtonColor = src.ApprovalButtonColor,
            ApprovalDraftSubject = src.ApprovalDraftSubject,
            ApprovalDraftBody = src.ApprovalDraftBody,
            ApprovalDraftRecipients = src.ApprovalDraftRecipients,
            ApprovalScheduleTitle = src.ApprovalScheduleTitle,
            ApprovalScheduleDate = src.ApprovalScheduleDate,
            ApprovalScheduleCalendar = src.ApprovalScheduleCalendar,
            ApprovalActionType = src.ApprovalActionType,
            Extra = src.Extra == null ? null : new Dictionary<string, JsonElement>(src.Extra),
            Approvals = src.Approvals?.Select(r => r.Clone()).ToList()
        };

    /// <summary>기존 `actionJson`(없으면 빈 액션)에 승인 기록을 머지해 JSON으로 돌려준다.</summary>
    public static string MergedJson(string? existingActionJson, string runId, HumanApprovalMode mode,
        string question, string processSummary, string? draftId = null,
        string? buttonName = null, string? buttonColor = null,
        string? draftSubject = null, string? draftBody = null, IReadOnlyList<string>? draftRecipients = null,
        string? scheduleTitle = null, string? scheduleDate = null, string? scheduleCalendar = null,
        string? actionType = null, IReadOnlyList<NodeOutcome>? nodeOutcomes = null)
        => Merge(EmailAction.FromJson(existingActionJson) ?? new EmailAction(), runId, mode,
            question, processSummary, draftId, buttonName, buttonColor, draftSubject, draftBody, draftRecipients, scheduleTitle, scheduleDate, scheduleCalendar, actionType, nodeOutcomes).ToJson();
}
