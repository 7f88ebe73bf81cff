using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lanrera.Windows.AiProposal.Models;
using Lanrera.Windows.AiProposal.Services;
using Lanrera.Windows.AppCore;
using Lanrera.Windows.Calendar;
using Lanrera.Windows.Core;
using Lanrera.Windows.Models;
using Lanrera.Windows.Utilities;
using Lanrera.Windows.WorkflowEngine.Core;
using Serilog;
using System.Globalization;
using System.Text.Json;

namespace Lanrera.Windows.ViewModels;

/// <summary>
/// 이메일 액션 뷰모델 — 메일 화면의 행에 대한 답장·리마인드·워크플로우 승인/거부 상태와 명령을 관리한다.
/// 답장은 작성기 열기 이벤트를 발행하고, 리마인드는 RemindManager 에, 승인/거부 결정은
/// WorkflowApprovalManager 에 위임한다.
/// </summary>
public partial class EmailActionViewModel : ObservableObject
{
    [ObservableProperty] private string _replyText = string.Empty;
    [ObservableProperty] private DateTime _remindDate = DateTime.Now;
    [ObservableProperty] private string _remindTitle = string.Empty;

    private readonly EventBus _bus;
    private readonly RemindStore _reminds;
    private readonly EmailActionHelper _actionHelper;
    private readonly WorkflowApprovalManager? _approvals;
    private readonly RemindManager? _remindManager;
    /// <summary>현재 표시 중인 메일. Emails/CurrentEmailIndex 에서 파생. 범위 밖이면 null.</summary>
    public EmailEntity? CurrentEmail =>
        CurrentEmailIndex >= 0 && CurrentEmailIndex < Emails.Count ? Emails[CurrentEmailIndex] : null;

    /// <summary>대상 메일 목록.</summary>
    public List<EmailEntity> Emails { get; } = new();
    /// <summary>현재 Emails 인덱스.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CurrentEmail))]
    [NotifyPropertyChangedFor(nameof(IsLastEmail))]
    [NotifyPropertyChangedFor(nameof(ProgressText))]
    private int _currentEmailIndex = 0;
    /// <summary>대상 메일이 두 건 이상이면 true.</summary>
    public bool HasMultipleEmails => Emails.Count > 1;
    /// <summary>마지막 메일이면 true.</summary>
    public bool IsLastEmail => CurrentEmailIndex >= Emails.Count - 1;
    /// <summary>"n / m" 진행 표시. 단건이면 빈 문자열.</summary>
    public string ProgressText => HasMultipleEmails ? $"{CurrentEmailIndex + 1} / {Emails.Count}" : string.Empty;
    /// <summary>리마인드 처리 중 여부.</summary>
    [ObservableProperty] private bool _isProcessing = false;

    // ----- 워크플로우 승인/거부 상태·명령 -----
    /// <summary>승인 처리 중이 아니면 true. 승인/거부 버튼 활성화에 씀.</summary>
    public bool IsApprovalEnabled => !IsApprovalProcessing;
    /// <summary>승인 실행 명령.</summary>
    public IAsyncRelayCommand ApproveCommand { get; }
    /// <summary>거부 실행 명령.</summary>
    public IAsyncRelayCommand RejectCommand { get; }
    /// <summary>승인 방식.</summary>
    [ObservableProperty] private HumanApprovalMode _approvalMode;
    /// <summary>승인 대상 워크플로우 런 ID.</summary>
    [ObservableProperty] private string _approvalRunId = string.Empty;
    [ObservableProperty] private string _approvalQuestion = string.Empty;
    /// <summary>승인 대상 처리 요약.</summary>
    [ObservableProperty] private string _approvalProcessSummary = string.Empty;
    [ObservableProperty] private string? _approvalDraftId;
    [ObservableProperty] private string? _approvalButtonName;
    [ObservableProperty] private string? _approvalButtonColor;
    /// <summary>중복 실행 방지.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsApprovalEnabled))]
    [NotifyCanExecuteChangedFor(nameof(ApproveCommand))]
    [NotifyCanExecuteChangedFor(nameof(RejectCommand))]
    private bool _isApprovalProcessing = false;

    public EmailActionViewModel(EventBus bus, RemindStore reminds, EmailActionHelper actionHelper, RemindManager? remindManager = null, WorkflowApprovalManager? approvals = null) {
        _bus = bus;
        _reminds = reminds;
        _actionHelper = actionHelper;
        _remindManager = remindManager;
        _approvals = approvals;
        ApproveCommand = new AsyncRelayCommand(
            () => ApproveWorkflowAsync(completion: () => { }));
        RejectCommand = new AsyncRelayCommand(
            () => RejectWorkflowAsync(completion: () => { }));
    }

    // ----- 대상 준비 -----
    public void PrepareApproval(IMailRow row) {
        SeedTarget(row);
        // SeedTarget already sets the index to 0 or -1, and this line forces 0 even when the row
        // is not an email.
        CurrentEmailIndex = 0;
        Prepare(EmailActionType.Approval, row);
    }
    // 액션 종류별 입력 상태 준비.
    public void Prepare(EmailActionType action, IMailRow row) {
        // Non-email rows leave every input unchanged.
        if (row is not EmailEntity) return;
        if (action == EmailActionType.Reply) ReplyText = string.Empty;
    }
    // 리마인드 입력 상태 초기화.
    public void PrepareForEmail(EmailEntity email) {
        RemindTitle = string.Empty; RemindDate = DateTime.Now;
    }

    /// <summary>대상 목록을 주어진 행으로 덮어쓰고 인덱스를 0으로(메일이 아니면 -1).</summary>
    public void SeedTarget(IMailRow row) {
        Emails.Clear();
        if (row is EmailEntity email) Emails.Add(email);
        // An index of -1 makes CurrentEmail null, since it requires the index to be within Emails.
        CurrentEmailIndex = Emails.Count > 0 ? 0 : -1;
    }

    // ----- 승인 정보 로드 -----

    /// <summary>행의 액션에서 승인 정보를 읽는다. 메일이 아니거나 액션이 없으면 false.</summary>
    public bool LoadApprovalFor(IMailRow row) {
        if (row is not EmailEntity email) return false;
        var action = EmailActionHelper.ActionInfo(email);
        if (action == null) return false;
        LoadApproval(action);
        return true;
    }

    /// <summary>
    /// Null run ID, question and summary become empty strings, while draft ID and button fields
    /// keep null so the view can tell absent from empty.
    /// </summary>
    public void LoadApproval(Lanrera.Windows.AiProposal.Models.EmailAction action) {
        ApprovalRunId = action.ApprovalRunId ?? string.Empty;
        ApprovalMode = HumanApprovalModeParsing.ParseMode(action.ApprovalMode);
        ApprovalQuestion = action.ApprovalQuestion ?? string.Empty;
        ApprovalProcessSummary = action.ApprovalProcessSummary ?? string.Empty;
        ApprovalDraftId = action.ApprovalDraftId;
        ApprovalButtonName = action.ApprovalButtonName;
        ApprovalButtonColor = action.ApprovalButtonColor;
    }

    // ----- 답장 / 리마인드 -----

    /// <summary>답장 작성기 열기를 요청한다. 동작이 허용되지 않으면 아무것도 하지 않고 completion 만 호출.</summary>
    public void SendReply(EmailEntity email, Action completion) {
        // When the gate refuses, no compose request is published, yet completion still runs.
        if (!ActionGate.CanPerform(NetworkAction.SendReply, "ai_reply.send", true)) {
            Log.Information("[EmailActionVM] 답장 거절 reason=action_gate(offline|session) mail={Mail} account={Account}",
                ActionLog.Mail(email.Id), ActionLog.Account(email.AccountEmail));
            completion();
            return;
        }
        Log.Information("[EmailActionVM] 답장 → 작성기 열기 mail={Mail} account={Account}",
            ActionLog.Mail(email.Id), ActionLog.Account(email.AccountEmail));
        // A null account email is sent as an empty string.
        _bus.Publish(new ComposeRequested(email.AccountEmail ?? string.Empty, email, ComposeMode.Reply));
        completion();
    }

    /// <summary>RemindManager 로 리마인드를 예약한다. 결과와 관계없이 completion 을 호출한다.</summary>
    public async Task ScheduleReminderAsync(EmailEntity email, Action completion, CancellationToken ct = default) {
        IsProcessing = true;
        try {
            // When no RemindManager was injected, one is resolved from the app service provider on
            // each call.
            var ok = (_remindManager ?? RemindManager.FromServices(AppServices.RequireProvider()))
                .RemindAsync(email, RemindDate, RemindTitle, ct);
            if (!await ok) {
                Log.Warning("[EmailActionVM] 리마인드 실패 reason=remind_manager_false mail={Mail} at={At:yyyy-MM-dd HH:mm} title={Title}",
                    ActionLog.Mail(email.Id), RemindDate, ActionLog.Text(RemindTitle));
            } else {
                Log.Information("[EmailActionVM] 리마인드 → ok mail={Mail} at={At:yyyy-MM-dd HH:mm} title={Title}",
                    ActionLog.Mail(email.Id), RemindDate, ActionLog.Text(RemindTitle));
            }
            // Completion is called on both the false result and the exception path, so the caller
            // always continues; failures show only in the log.
            completion();
        } catch (Exception ex) {
            Log.Warning(ex, "[EmailActionVM] 리마인드 실패 code={Code} mail={Mail}", ActionLog.Code(ex), ActionLog.Mail(email.Id));
            completion();
        } finally {
            IsProcessing = false;
        }
    }

    // ----- 워크플로우 승인 또는 거부 -----

    /// <summary>워크플로우 승인. ApproveCommand 처리자. 처리 중 재진입 호출은 무시한다.</summary>
    public Task ApproveWorkflowAsync(Action completion, CancellationToken ct = default)
        => ResolveWorkflowAsync(approved: true, completion, ct);

    /// <summary>워크플로우 거부. RejectCommand 처리자. 처리 중 재진입 호출은 무시한다.</summary>
    public Task RejectWorkflowAsync(Action completion, CancellationToken ct = default)
        => ResolveWorkflowAsync(approved: false, completion, ct);

    private async Task ResolveWorkflowAsync(bool approved, Action completion, CancellationToken ct) {
        // An empty run ID still calls completion so the caller's flow moves on, but no capsule
        // state is touched.
        if (string.IsNullOrEmpty(ApprovalRunId)) {
            Log.Information("[EmailActionVM] {Verb} 무시 reason=no_run_id mail={Mail}", approved ? "승인" : "거부", ActionLog.Mail(CurrentEmail?.Id));
            completion();
            return;
        }
        // A re-entrant call returns without calling completion, so only the first caller's
        // completion runs; the commands also get disabled through NotifyCanExecuteChangedFor.
        if (IsApprovalProcessing) {
            Log.Debug("[EmailActionVM] {Verb} 무시 reason=reentry run={Run}", approved ? "승인" : "거부", ApprovalRunId);
            return;
        }
        // The run ID is captured before any await so that a later LoadApproval cannot change which
        // run the capsule marks and the manager decides.
        var runId = ApprovalRunId!;
        var manager = _approvals ?? AppServices.Require<WorkflowApprovalManager>();
        // 결정 전에 캡슐을 해소 상태로 표시해 중복 표시를 막는다.
        MailApprovalCapsule.Shared.MarkResolved(runId);
        IsApprovalProcessing = true;
        try {
            var decision = await manager.DecideAsync(runId, approved, CurrentEmail?.Id, ct);
            var handled = decision.Handled;
            var continues = decision.ContinuesOnMail;

            // 같은 메일에서 다음 승인이 이어지지 않으면 메모리의 액션도 완료로 맞춘다.
            if (!continues) {
                MarkCurrentApprovalCompletedInMemory(runId);
            }

            Log.Information("[EmailActionVM] {Verb} → 승인 매니저 처리 runId={RunId} handled={Handled} 다음 승인 같은 메일={Continues}",
                approved ? "승인" : "거부", runId, handled, continues);
        } catch (Exception ex) {
            // On failure the capsule is restored to pending and the exception is rethrown, so
            // completion is not called and the caller sees the error.
            Log.Warning(ex, "[EmailActionVM] {Verb} 실패 code={Code} runId={RunId} — 캡슐 되살림 · 다시 던짐", approved ? "승인" : "거부", ActionLog.Code(ex), runId);
            MailApprovalCapsule.Shared.Unresolve(runId); // 실패 시 대기 상태 복원
            throw;
        } finally {
            IsApprovalProcessing = false;
        }
        // Completion runs only after a successful decision, after IsApprovalProcessing has already
        // been cleared in finally.
        completion();
    }

    /// <summary>대상 목록과 입력 상태를 초기화한다.</summary>
    public void Reset() {
        // The index is reset before Emails is cleared, so ProgressText and IsLastEmail are
        // recomputed against the old list and are not re-raised once the list is empty.
        CurrentEmailIndex = 0;
        IsProcessing = false;
        Emails.Clear();
        RemindDate = DateTime.Now;
        RemindTitle = string.Empty;
    }

    /// <summary>다음 메일로 이동하고 리마인드 입력을 초기화한다. 마지막 메일이면 아무것도 하지 않는다.</summary>
    public void MoveToNextEmail() {
        // With an empty list IsLastEmail is true (index 0 >= -1), so no move happens.
        if (IsLastEmail) return;
        CurrentEmailIndex += 1;
        RemindDate = DateTime.Now;
        RemindTitle = string.Empty;
    }

    // 현재 메일의 승인 행을 메모리에서 완료 처리한다.
    private void MarkCurrentApprovalCompletedInMemory(string runId) {
        var email = CurrentEmail;
        if (email == null) return;

        var action = EmailActionHelper.ActionInfo(email);
        if (action == null) return;

        var before = action.ApprovalRunId;
        action.MarkApprovalCompleted(runId);

        // The action JSON is rewritten only when MarkApprovalCompleted changed the run ID, so an
        // unchanged action leaves email.Action untouched.
        if (!string.Equals(before, action.ApprovalRunId, StringComparison.Ordinal)) {
            email.Action = action.ToJson();
        }
    }

    // ----- 리마인드 병합 -----
    private async Task MergeRemindIntoActionAsync(EmailEntity email, DateTime date, string title, CancellationToken ct) {
        var dateStr = date.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        var dict = new Dictionary<string, object>();
        // Blank action text parses as an empty object; existing keys are kept and only the two
        // remind keys are overwritten.
        var parsed = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, object>>(string.IsNullOrWhiteSpace(email.Action) ? "{}" : email.Action!);
        if (parsed != null) dict = parsed;
        dict["remind_date"] = dateStr;
        dict["remind_title"] = title;
        email.Action = System.Text.Json.JsonSerializer.Serialize(dict);
        // 리마인드 행을 완료로 전환.
        var afterDate = EmailActionHelper.MarkActionCompletedJson(email.Action, "remind_date");
        if (afterDate != null) email.Action = afterDate;
        var afterTitle = EmailActionHelper.MarkActionCompletedJson(email.Action, "remind_title");
        if (afterTitle != null) email.Action = afterTitle;
        await _actionHelper.PersistRawActionAsync(email, ct);
    }

    /// <summary>yyyy-MM-dd HH:mm 파싱. &lt; &gt; 로 감싸져도 허용.</summary>
    private static DateTime? ParseDate(string str) {
        var s = str.Trim();
        // For example, "<2024-05-01 09:30>" becomes "2024-05-01 09:30"; any other format or
        // culture-specific text yields null.
        if (s.StartsWith('<') && s.EndsWith('>')) s = s[1..^1];
        return DateTime.TryParseExact(s, "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;
    }
}
