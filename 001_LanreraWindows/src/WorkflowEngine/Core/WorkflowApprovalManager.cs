using System.Collections.Concurrent;
using Lanrera.Windows.Core;
using Lanrera.Windows.Insights;
using Lanrera.Windows.Models;
using Lanrera.Windows.Repositories;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.Views.Workflow.Model;
using Serilog;

namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// The queue of runs paused at a human-approval node: it picks up each suspension from the bus (and
/// the stored suspended checkpoints at sign-in), shows them as pending cards for the linked accounts,
/// and resumes the run through the orchestrator when the user approves or rejects.
/// </summary>
public sealed class WorkflowApprovalManager
{
    /// <summary>One run waiting for a decision, as the approval cards show it. <see cref="Id"/> is the run id.</summary>
    public sealed class PendingApproval
    {
        public required string Id { get; init; }
        public required string WorkflowId { get; init; }
        public string WorkflowName { get; init; } = string.Empty;
        public string EmailId { get; init; } = string.Empty;
        public string AccountEmail { get; init; } = string.Empty;
        public string SuspendedNodeId { get; init; } = string.Empty;
        public string ApprovalMode { get; init; } = string.Empty;
        public string Question { get; init; } = string.Empty;
        public string ProcessSummary { get; init; } = string.Empty;
        public string? DraftId { get; init; }
        public string? DraftAccount { get; init; }
        public string? DraftRow { get; init; }
        public string? DraftSubject { get; init; }
        public string? DraftBody { get; init; }
        public IReadOnlyList<string>? DraftRecipients { get; init; }
        public string? ButtonName { get; init; }
        public string? ButtonColor { get; init; }
        public string? ScheduleTitle { get; init; }
        public string? ScheduleDate { get; init; }
        public string? ScheduleCalendar { get; init; }
        public string? ActionType { get; init; }
        public IReadOnlyList<NodeOutcome>? NodeOutcomes { get; init; }
        public DateTime SuspendedAt { get; init; }
        /// <summary>True while a decision on this run is being carried out.</summary>
        public bool IsProcessing { get; internal set; }
    }

    /// <summary>A card was added to or taken off the queue (or started processing).</summary>
    public sealed record PendingApprovalChange(string RunId, string EmailId, bool Removed);

    /// <summary>The outcome of a decision: whether a pending run was resumed, and whether the run
    /// paused again for another approval on the same mail.</summary>
    public sealed record ApprovalDecision(bool Handled, bool ContinuesOnMail);

    /// <summary>The review draft of a draft-review approval and the account it belongs to.</summary>
    public sealed record ReviewDraft(EmailEntity Draft, string Account);

    private readonly WorkflowOrchestrator _orchestrator;
    private readonly WorkflowCheckpointManager _checkpoints;
    private readonly Func<string, Task<WorkflowDefinition?>> _fetchWorkflow;
    private readonly EventBus _bus;
    private readonly Func<string, Task<string?>> _accountForEmail;
    private readonly Func<string, string, Task> _removeDraft;
    private readonly Func<string, string, Task> _markApprovalCompleted;
    private readonly WorkflowFeedbackLoop? _feedbackLoop;
    private readonly Func<string, string?, CancellationToken, Task<EmailEntitySnapshot?>> _fetchTriggerEmail;
    private readonly Func<Task<IReadOnlyCollection<string>>> _linkedAccounts;
    private readonly ConcurrentDictionary<string, PendingApproval> _pending = new(StringComparer.Ordinal);

    public event Action<PendingApprovalChange>? PendingApprovalsChanged;

    public WorkflowApprovalManager(
        WorkflowOrchestrator orchestrator,
        WorkflowCheckpointManager checkpoints,
        Func<string, Task<WorkflowDefinition?>> fetchWorkflow,
        EventBus bus,
        Func<string, Task<string?>> accountForEmail,
        Func<string, string, Task> removeDraft,
        Func<string, string, Task> markApprovalCompleted,
        WorkflowFeedbackLoop? feedbackLoop,
        Func<string, string?, CancellationToken, Task<EmailEntitySnapshot?>> fetchTriggerEmail,
        Func<Task<IReadOnlyCollection<string>>> linkedAccounts)
    {
        _orchestrator = orchestrator;
        _checkpoints = checkpoints;
        _fetchWorkflow = fetchWorkflow;
        _bus = bus;
        _accountForEmail = accountForEmail;
        _removeDraft = removeDraft;
        _markApprovalCompleted = markApprovalCompleted;
        _feedbackLoop = feedbackLoop;
        _fetchTriggerEmail = fetchTriggerEmail;
        _linkedAccounts = linkedAccounts;
        _bus.On<WorkflowSuspendedForApproval>().Subscribe(e => _ = OnSuspendedAsync(e.RunId));
    }

    /// <summary>The runs waiting for a decision, oldest first.</summary>
    public IReadOnlyList<PendingApproval> PendingApprovals =>
        _pending.Values.OrderBy(p => p.SuspendedAt).ToList();

    /// <summary>True when the run waits for a decision that is not being carried out yet.</summary>
    public bool AwaitsDecision(string runId) =>
        _pending.TryGetValue(runId, out var p) && !p.IsProcessing;

    /// <summary>The draft-review card whose review draft is the given draft (local row, server id or uid).</summary>
    public PendingApproval? PendingReviewForDraft(string? accountEmail, string draftId, long uid)
    {
        var uidText = uid > 0 ? uid.ToString(System.Globalization.CultureInfo.InvariantCulture) : null;
        return PendingApprovals.FirstOrDefault(p =>
            !p.IsProcessing
            && (string.IsNullOrEmpty(accountEmail) || string.IsNullOrEmpty(p.DraftAccount)
                || string.Equals(accountEmail, p.DraftAccount, StringComparison.OrdinalIgnoreCase))
            && ((!string.IsNullOrEmpty(p.DraftRow) && p.DraftRow == draftId)
                || (!string.IsNullOrEmpty(p.DraftId) && (p.DraftId == draftId || p.DraftId == uidText))));
    }

    /// <summary>
    /// The action question for a send held at the first-time-recipient (or AI-chosen attachment)
    /// gate; null for a reason this manager does not know.
    /// </summary>
    public static string? SendGateNotice(string reasonCode, int firstTimeCount) => reasonCode switch
    {
        "first_time_recipient" => InsightLocalizer.L("wf.approval.sendGate.firstTimeRecipient", firstTimeCount),
        "ai_selected_attachment" => InsightLocalizer.L("wf.approval.sendGate.aiSelectedAttachment"),
        _ => null,
    };

    /// <summary>Sign-in / start-up: drops expired holds and queues the stored suspended runs of the given accounts.</summary>
    public async Task RestorePendingApprovalsForAccountAsync(IReadOnlyCollection<string> accounts)
    {
        _checkpoints.CleanupExpiredSuspensions();
        var wanted = new HashSet<string>(accounts ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        // The queue shows these accounts' holds only: cards of an account no longer signed in leave it.
        foreach (var stale in _pending.Values.Where(p => p.AccountEmail.Length > 0 && !wanted.Contains(p.AccountEmail)).ToList())
            Remove(stale.Id);
        var restored = 0;
        foreach (var checkpoint in _checkpoints.LoadAllSuspended())
        {
            var account = await AccountOfAsync(checkpoint);
            if (account is null || !wanted.Contains(account)) continue;
            if (Add(checkpoint, account)) restored++;
        }
        Log.Information("[WorkflowApproval] 승인 대기 복원 — {Count}건 (계정 {Accounts}개)", restored, wanted.Count);
    }

    /// <summary>
    /// Approves or rejects a waiting run: the run resumes at its approval node, then the hold's
    /// draft entry is dropped and the mail's approval record is marked done (unless the run paused
    /// again on the same mail).
    /// </summary>
    public async Task<ApprovalDecision> DecideAsync(string runId, bool approved, string? emailId = null, CancellationToken ct = default)
    {
        var checkpoint = _checkpoints.LoadSuspended(runId);
        if (checkpoint is null)
        {
            Log.Information("[WorkflowApproval] 결정 무시 — 승인 대기 실행 없음 runId={RunId}", runId);
            Remove(runId);
            return new ApprovalDecision(false, false);
        }
        if (_pending.TryGetValue(runId, out var pending))
        {
            if (pending.IsProcessing) return new ApprovalDecision(false, false);
            pending.IsProcessing = true;
            PendingApprovalsChanged?.Invoke(new PendingApprovalChange(runId, pending.EmailId, false));
        }

        var mailId = checkpoint.TriggerEmailId ?? emailId ?? string.Empty;
        var draftId = Text(checkpoint, "draft_id");
        var draftAccount = Text(checkpoint, HumanApprovalManager.DraftAccountKey) ?? checkpoint.TriggerAccountEmail;
        try
        {
            var workflow = await _fetchWorkflow(checkpoint.WorkflowId);
            if (workflow is null)
            {
                Log.Warning("[WorkflowApproval] 결정 불가 — 워크플로가 없다 runId={RunId} wf={WorkflowId}", runId, checkpoint.WorkflowId);
                _checkpoints.MarkFailed(runId);
                Remove(runId);
                return new ApprovalDecision(false, false);
            }
            var nodeId = checkpoint.SuspensionInfo?.SuspendedNodeId
                ?? Text(checkpoint, HumanApprovalManager.SuspendedNodeIdKey) ?? string.Empty;
            var trigger = string.IsNullOrEmpty(checkpoint.TriggerEmailId)
                ? EmailEntitySnapshot.ScheduleSnapshot(checkpoint.TriggerAccountEmail)
                : await _fetchTriggerEmail(checkpoint.TriggerEmailId, checkpoint.TriggerAccountEmail, ct)
                  ?? new EmailEntitySnapshot { Id = checkpoint.TriggerEmailId, AccountEmail = checkpoint.TriggerAccountEmail };

            var data = checkpoint.DataStore;
            if (approved && !string.IsNullOrEmpty(draftId))
            {
                // The approved draft is read again (in its own account) so the run goes on
                // with what the user approved; a draft that cannot be read is not sent.
                var draft = (await ResolveReviewDraftAsync(runId, draftAccount ?? string.Empty))?.Draft
                    ?? throw new ApprovalDraftUnavailableException("draft_unreadable");
                data = ApprovedDraftData(checkpoint, draft);
            }

            Remove(runId);
            Log.Information("[WorkflowApproval] {Verb} → 재개 runId={RunId} wf={WorkflowId}", approved ? "승인" : "거부", runId, checkpoint.WorkflowId);
            var result = await _orchestrator.ResumeRunAsync(workflow, runId, approved, data, nodeId, trigger, ct);

            // The resumed run may pause at the next approval node; that hold is queued like any other.
            var again = _checkpoints.LoadSuspended(runId);
            var continues = false;
            if (again is not null)
            {
                var account = await AccountOfAsync(again);
                if (account is not null) Add(again, account);
                continues = string.Equals(again.TriggerEmailId ?? string.Empty, mailId, StringComparison.Ordinal);
            }

            if (!string.IsNullOrEmpty(draftId) && !string.IsNullOrEmpty(draftAccount)
                && !string.Equals(Text(again, "draft_id"), draftId, StringComparison.Ordinal))
            {
                try { await _removeDraft(draftAccount, draftId); }
                catch (Exception ex) { Log.Warning(ex, "[WorkflowApproval] 결정 뒤 초안 정리 실패(무시) runId={RunId}", runId); }
            }
            if (!continues && !string.IsNullOrEmpty(mailId))
                await _markApprovalCompleted(mailId, runId);

            Log.Information("[WorkflowApproval] 결정 끝 runId={RunId} 결과={Result} 같은 메일 다음 승인={Continues}",
                runId, result.GetType().Name, continues);
            return new ApprovalDecision(true, continues);
        }
        catch
        {
            // The hold stays decidable when the decision could not be carried out.
            if (_checkpoints.LoadSuspended(runId) is { } still && await AccountOfAsync(still) is { } acct)
                Add(still, acct);
            throw;
        }
    }

    /// <summary>Finds the review draft of a draft-review hold (its local row, in its account or the fallback one).</summary>
    public async Task<ReviewDraft?> ResolveReviewDraftAsync(string runId, string fallbackAccount)
    {
        var checkpoint = _checkpoints.LoadSuspended(runId);
        _pending.TryGetValue(runId, out var pending);
        var row = pending?.DraftRow ?? Text(checkpoint, HumanApprovalManager.DraftRowKey);
        var draftId = pending?.DraftId ?? Text(checkpoint, "draft_id");
        var account = pending?.DraftAccount ?? Text(checkpoint, HumanApprovalManager.DraftAccountKey);
        if (string.IsNullOrEmpty(account)) account = fallbackAccount;
        var repo = AppServices.Provider?.GetService(typeof(IEmailRepository)) as IEmailRepository;
        if (repo is null || string.IsNullOrEmpty(account)) return null;
        foreach (var id in new[] { row, draftId })
        {
            if (string.IsNullOrEmpty(id)) continue;
            var draft = await repo.GetByIdAsync(account, id);
            if (draft is not null) return new ReviewDraft(draft, account);
        }
        Log.Information("[WorkflowApproval] 검토 초안 없음 runId={RunId}", runId);
        return null;
    }

    /// <summary>
    /// A review draft saved again under a new id (the user edited it): its hold follows the new draft,
    /// so approving goes on with the edited draft.
    /// </summary>
    public void FollowReviewDraft(string? accountEmail, string oldDraftId, string newDraftId, string? newRow)
    {
        if (PendingReviewForDraft(accountEmail, oldDraftId, 0) is not { } p) return;
        _checkpoints.UpdateSuspendedValue(p.Id, "draft_id", WorkflowDataValue.String(newDraftId));
        _checkpoints.UpdateSuspendedValue(p.Id, HumanApprovalManager.DraftRowKey, WorkflowDataValue.String(newRow ?? string.Empty));
        if (_checkpoints.LoadSuspended(p.Id) is { } c) Add(c, p.AccountEmail);
        Log.Information("[WorkflowApproval] 검토 초안 고쳐 저장 — 대기가 새 초안을 따른다 runId={RunId} draft={Draft}", p.Id, LogPrivacy.MailTag(newDraftId));
    }

    /// <summary>Records why the user rejected a proposal (or that such proposals are to be suppressed).</summary>
    public void RecordRejectionReason(string emailId, string? actionType, string? kind, string? nodeId, bool suppress)
    {
        var card = _pending.Values.FirstOrDefault(p => p.EmailId == emailId);
        var feedback = suppress ? "suppress" : "reject:" + (kind ?? string.Empty) + (nodeId is null ? string.Empty : "@" + nodeId);
        _bus.Publish(new WorkflowProposalActioned(emailId, card?.AccountEmail ?? string.Empty,
            actionType ?? string.Empty, feedback, card?.WorkflowId));
        Log.Information("[WorkflowApproval] 거부 사유 기록 mail={Mail} 종류={Type} 사유={Feedback}",
            LogPrivacy.MailTag(emailId), actionType ?? "-", feedback);
    }

    /// <summary>A deleted workflow's holds can never resume: they leave the queue and their checkpoints fail.</summary>
    public void OnWorkflowDeleted(string workflowId)
    {
        foreach (var p in _pending.Values.Where(p => p.WorkflowId == workflowId).ToList())
        {
            _checkpoints.MarkFailed(p.Id);
            Remove(p.Id);
        }
    }

    private async Task OnSuspendedAsync(string runId)
    {
        try
        {
            var checkpoint = _checkpoints.LoadSuspended(runId);
            if (checkpoint is null) return;
            var account = await AccountOfAsync(checkpoint);
            if (account is null) return;
            var linked = await _linkedAccounts();
            // An account-scoped gate: only the linked accounts' holds are shown.
            if (!string.IsNullOrEmpty(account) && !linked.Contains(account, StringComparer.OrdinalIgnoreCase))
            {
                Log.Information("[WorkflowApproval] 다른 계정의 승인 대기 — 표시 안 함 runId={RunId}", runId);
                return;
            }
            Add(checkpoint, account);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[WorkflowApproval] 승인 대기 등록 실패 runId={RunId}", runId);
        }
    }

    private async Task<string?> AccountOfAsync(WorkflowCheckpoint checkpoint)
    {
        if (!string.IsNullOrEmpty(checkpoint.TriggerAccountEmail)) return checkpoint.TriggerAccountEmail;
        // A scheduled or one-off run's synthetic trigger (schedule-/calendar- id) names no mail to look up.
        if (string.IsNullOrEmpty(checkpoint.TriggerEmailId)
            || EmailEntitySnapshot.SyntheticIdPrefixes.Any(p => checkpoint.TriggerEmailId.StartsWith(p, StringComparison.Ordinal)))
            return Text(checkpoint, HumanApprovalManager.DraftAccountKey) ?? string.Empty;
        return await _accountForEmail(checkpoint.TriggerEmailId);
    }

    private bool Add(WorkflowCheckpoint c, string account)
    {
        var card = new PendingApproval
        {
            Id = c.RunId,
            WorkflowId = c.WorkflowId,
            WorkflowName = c.WorkflowName,
            EmailId = c.TriggerEmailId ?? string.Empty,
            AccountEmail = account,
            SuspendedNodeId = c.SuspensionInfo?.SuspendedNodeId ?? Text(c, HumanApprovalManager.SuspendedNodeIdKey) ?? string.Empty,
            ApprovalMode = Text(c, HumanApprovalManager.SuspendedApprovalModeKey) ?? string.Empty,
            Question = c.SuspensionInfo?.Question ?? Text(c, HumanApprovalManager.SuspendedQuestionKey) ?? string.Empty,
            ProcessSummary = Text(c, "approval_process_summary") ?? string.Empty,
            DraftId = Text(c, "draft_id"),
            DraftAccount = Text(c, HumanApprovalManager.DraftAccountKey),
            DraftRow = Text(c, HumanApprovalManager.DraftRowKey),
            DraftSubject = Text(c, "approval_draft_subject") ?? Text(c, "composed_subject"),
            DraftBody = Text(c, "composed_body") ?? Text(c, "draft_body"),
            DraftRecipients = Strings(c, "approval_draft_recipients") ?? Strings(c, "composed_recipients"),
            ButtonName = Text(c, "proposal_button_name"),
            ButtonColor = Text(c, "proposal_button_color"),
            ScheduleTitle = Text(c, "calendar_event_title") ?? Text(c, "calendar_proposed_title"),
            ScheduleDate = Text(c, "calendar_event_start") ?? Text(c, "calendar_proposed_start_text"),
            ScheduleCalendar = Text(c, "calendar_proposed_calendar"),
            ActionType = Text(c, "proposal_action_type"),
            NodeOutcomes = NodeOutcomeSerialization.DecodeListFromJson(Text(c, "approval_node_outcomes")),
            SuspendedAt = c.SuspensionInfo?.SuspendedAt ?? c.SavedAt,
        };
        var added = _pending.TryAdd(c.RunId, card);
        if (!added) _pending[c.RunId] = card;
        PendingApprovalsChanged?.Invoke(new PendingApprovalChange(card.Id, card.EmailId, false));
        return added;
    }

    private void Remove(string runId)
    {
        if (_pending.TryRemove(runId, out var removed))
            PendingApprovalsChanged?.Invoke(new PendingApprovalChange(runId, removed.EmailId, true));
    }

    /// <summary>
    /// The run's data with the approved draft as what the send step sends: its subject, body, To, CC, BCC
    /// (composed_*, and draft_* alike) and its files, copied into the run's approved-draft folder; the
    /// approved_draft_* keys say that the draft is used and whether it differs from the draft the card showed.
    /// </summary>
    private static Dictionary<string, WorkflowDataValue> ApprovedDraftData(WorkflowCheckpoint c, EmailEntity draft)
    {
        static IReadOnlyList<string> Split(string? list) =>
            (list ?? string.Empty).Split(',', ';').Select(a => a.Trim()).Where(a => a.Length > 0).ToList();
        var subject = draft.Body?.Subject ?? MailRowDisplay.SplitSubject(draft.Subject).Title;
        var body = Executors.StringExtensions.NonEmpty(draft.Body?.ImapHtmlBody) ?? draft.Body?.ImapPlainBody ?? string.Empty;
        var (to, cc, bcc) = (Split(draft.ToRecipients), Split(draft.Body?.CcRecipients), Split(draft.Body?.BccRecipients));
        var folder = Executors.BulkMailExecutor.ApprovedDraftFolder(c.RunId);
        var files = new List<Dictionary<string, string>>();
        foreach (var att in draft.Body?.Attachments ?? [])
        {
            var name = Path.GetFileName(att.Filename ?? string.Empty) is { Length: > 0 } n ? n : "attachment";
            var path = Path.Combine(folder, files.Count + "_" + name);
            // A file whose bytes are not at hand is still listed: the send step then refuses to go without it.
            var bytes = att.Data is { Length: > 0 } d ? d : File.Exists(att.LocalPath) ? File.ReadAllBytes(att.LocalPath) : null;
            if (bytes is not null) { Directory.CreateDirectory(folder); File.WriteAllBytes(path, bytes); }
            var entry = new Dictionary<string, string> { ["path"] = path, ["name"] = name };
            if (att.IsInline && !string.IsNullOrEmpty(att.ContentID)) entry["cid"] = att.ContentID;
            files.Add(entry);
        }
        var shown = Strings(c, "approval_draft_recipients") ?? Array.Empty<string>();
        var edited = subject != (Text(c, "approval_draft_subject") ?? string.Empty)
            || !to.Order(StringComparer.OrdinalIgnoreCase).SequenceEqual(shown.Order(StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase)
            || cc.Count + bcc.Count > 0
            || Words(body) != Words(Text(c, "composed_body") ?? Text(c, "draft_body"));
        return new Dictionary<string, WorkflowDataValue>(c.DataStore, StringComparer.Ordinal)
        {
            ["composed_subject"] = WorkflowDataValue.String(subject),
            ["draft_subject"] = WorkflowDataValue.String(subject),
            ["composed_body"] = WorkflowDataValue.String(body),
            ["draft_body"] = WorkflowDataValue.String(body),
            ["composed_recipients"] = WorkflowDataValue.StringArray(to),
            ["draft_recipients"] = WorkflowDataValue.StringArray(to),
            [Executors.BulkMailExecutor.ComposedCcKey] = WorkflowDataValue.StringArray(cc),
            [Executors.BulkMailExecutor.ComposedBccKey] = WorkflowDataValue.StringArray(bcc),
            [Executors.BulkMailExecutor.ApprovedDraftUsedKey] = WorkflowDataValue.Bool(true),
            [Executors.BulkMailExecutor.ApprovedDraftEditedKey] = WorkflowDataValue.Bool(edited),
            [Executors.BulkMailExecutor.ApprovedDraftFilesKey] = WorkflowDataValue.DictArray(files),
        };
    }

    /// <summary>A body's words, markup and spacing aside, to tell an edited draft from the one shown.</summary>
    private static string Words(string? body) =>
        string.Join(' ', Executors.ApprovalBodyHTMLTool.PlainText(body).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

    private static string? Text(WorkflowCheckpoint? c, string key) =>
        c is not null && c.DataStore.TryGetValue(key, out var v) && v.StringValue is { Length: > 0 } s ? s : null;

    private static IReadOnlyList<string>? Strings(WorkflowCheckpoint c, string key) =>
        c.DataStore.TryGetValue(key, out var v) && v.AsStringArray is { Count: > 0 } list ? list : null;
}

/// <summary>An approval that cannot go ahead because the approved draft could not be read: nothing is sent and the hold stays.</summary>
public sealed class ApprovalDraftUnavailableException : Exception
{
    public string Reason { get; }

    public ApprovalDraftUnavailableException(string reason) : base("approved draft unavailable: " + reason) => Reason = reason;
}
