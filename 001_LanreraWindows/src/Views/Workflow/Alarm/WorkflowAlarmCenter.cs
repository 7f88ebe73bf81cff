using System.Collections.Concurrent;
using System.IO;
using System.Reactive.Disposables;
using Lanrera.Windows.Core;
using Lanrera.Windows.WorkflowEngine.Core;
using Lanrera.Windows.WorkflowEngine.Managers;
using Lanrera.Windows.WorkflowEngine.Models;
using Lanrera.Windows.EmailControl;
using Lanrera.Windows.Insights;
using Lanrera.Windows.ViewModels;
using Serilog;

namespace Lanrera.Windows.Views.Workflow.Alarm;

public sealed class WorkflowAlarmCenter
{
    public static WorkflowAlarmCenter Shared { get; } = new();

    private const int MaxHistory = 100;

    private readonly List<WorkflowAlarm> _history = [];
    private readonly object _gate = new();
    // 이 실행 중 지운 id — 디스크 병합으로 되살아나지 않게 한다.
    private readonly HashSet<Guid> _deletedIds = [];

    /// <summary>
    /// The file path is supplied lazily, so the directory is created on first use rather than when
    /// the object is constructed.
    /// </summary>
    private readonly GuardedJsonFile<List<WorkflowAlarm>> _historyFile = new(() => FilePath, "[WorkflowAlarmCenter] 알람 이력", null, " — 빈 인박스로 시작");

    private IDisposable? _busSub;
    private IDisposable? _execSub;
    private EventBus? _bus;

    private const string SelfOriginWorkflowId = "__alarmCenter__";

    private WorkflowAlarmCenter()
    {
        // The singleton loads during construction, so the first access to Shared already has the
        // persisted history.
        Load();
    }

    public event Action? Changed;

    public IReadOnlyList<WorkflowAlarm> History
    {
        get { lock (_gate) return _history.ToList(); }
    }

    public int UnreadCount
    {
        get { lock (_gate) return _history.Count(a => !a.Read); }
    }

    public int Count(AlarmGroup group)
    {
        lock (_gate) return _history.Count(a => a.Group == group);
    }

    public int UnreadCountOf(AlarmGroup group)
    {
        lock (_gate) return _history.Count(a => a.Group == group && !a.Read);
    }

    // 로컬 변경을 클라우드로 밀어보내는 동기화 싱크(없으면 로컬만 유지).
    public IAlarmSyncSink? SyncSink { get; set; }

    /// <summary>
    /// 버스의 실행 완료(<see cref="WorkflowExecutionCompleted"/>)와 단발 알림(<see cref="WorkflowAlarmRaised"/>)을 구독해
    /// 인박스에 적재한다.
    ///
    /// 실행 완료는 성공/실패일 때만 <see cref="RaiseExecutionResult(string, string, bool, bool, bool)"/>로 넘긴다.
    /// 단발 알림은 배너·토스트를 다시 발행하지 않고 인박스에만 적재한다(자기 발행분은 건너뛴다).
    ///
    /// 같은 버스에서 두 번 세우지 않도록 첫 바인딩만 구독한다(중복 등록·중복 적재 방지).
    /// </summary>
    public void AttachBus(EventBus bus)
    {
        lock (_gate)
        {
            _bus = bus;
            // _bus is updated on every call, but subscriptions are set up only once. A later call
            // with another bus re-points publishing without subscribing to it.
            if (_busSub != null) return; // 이미 구독 중 → 중복 등록·중복 인박스 적재 금지.

            _execSub = bus.On<WorkflowExecutionCompleted>().Subscribe(evt =>
            {
                var success = string.Equals(evt.Status, "completed", StringComparison.OrdinalIgnoreCase);
                var failed = string.Equals(evt.Status, "failed", StringComparison.OrdinalIgnoreCase);
                // Only the "completed" and "failed" statuses (case-insensitive) reach the inbox.
                // Every other status returns here.
                if (!success && !failed) return; // canceled/pending/inProgress는 인박스 대상 아님.
                // The handler is marshalled onto the UI thread because Raise ends in Changed,
                // which UI listeners observe.
                // The stored subject is the list form "**Title** - snippet"; the notice names the title, as the mail list does.
                UiThread.RunOrPost(() => RaiseExecutionResult(evt.WorkflowName, MailRowDisplay.SplitSubject(evt.EmailSubject).Title, success, evt.Partial, evt.SendUnverified));
            });

            _busSub = bus.On<WorkflowAlarmRaised>().Subscribe(evt =>
            {
                // Alarms this class publishes carry SelfOriginWorkflowId. Ignoring them here keeps
                // one Show from being added to the inbox a second time through the bus.
                if (string.Equals(evt.WorkflowId, SelfOriginWorkflowId, StringComparison.Ordinal)) return; // 자기 생산 loopback
                // 배너·토스트는 이미 나간 이벤트이므로 인박스 적재만 한다.
                UiThread.RunOrPost(() =>
                    ShowCore(evt.Title, evt.Body, "bell.badge.fill", AlarmGroup.Workflow, publish: false));
            });
        }
    }

    public Guid Show(string title, string body, string icon = "bell.badge.fill",
        AlarmGroup group = AlarmGroup.Workflow, string? approvalRunId = null,
        string? titleKey = null, string[]? titleArgs = null,
        string? bodyKey = null, string[]? bodyArgs = null,
        string? routeMailId = null, string? routeMailAccount = null)
        => ShowCore(title, body, icon, group, approvalRunId, titleKey, titleArgs, bodyKey, bodyArgs, publish: true,
            routeMailId: routeMailId, routeMailAccount: routeMailAccount);

    /// <summary>인박스(이력)에 항목을 적재한다. <paramref name="publish"/> = true면 OS·인앱 알림까지 함께 띄운다.
    ///
    /// 기본 true는 기존 호출부(승인 대기 <see cref="RaiseApproval"/>)의 동작을 그대로 지킨다.
    /// 단발 예외 알림(<see cref="WorkflowAlarmRaised"/>)은 같은 이벤트의 배너·토스트가
    /// <b>이미 따로</b> 나가므로 거기서만 false로 부른다 —
    /// 그렇지 않으면 알림이 두 벌 나간다.</summary>
    private Guid ShowCore(string title, string body, string icon = "bell.badge.fill",
        AlarmGroup group = AlarmGroup.Workflow, string? approvalRunId = null, string? titleKey = null, string[]? titleArgs = null,
        string? bodyKey = null, string[]? bodyArgs = null, bool publish = true,
        string? routeMailId = null, string? routeMailAccount = null)
    {
        var alarm = new WorkflowAlarm
        {
            // 키가 있으면 기본 제목을 박지 않는다 — 문구는 표시 시점에 풀린다.
            Title = (string.IsNullOrWhiteSpace(title) && titleKey == null)
                ? InsightLocalizer.L("wf.alarm.notification.defaultTitle") : (title ?? String.Empty).Trim(),
            Body = body,
            Icon = icon,
            Group = group,
            ApprovalRunId = approvalRunId,
            TitleKey = titleKey,
            TitleArgs = titleArgs,
            BodyKey = bodyKey,
            BodyArgs = bodyArgs,
        };
        // 갱신 시각을 발생 시각으로 맞춘다.
        alarm.UpdatedAt = alarm.CreatedAt;

        lock (_gate)
        {
            _history.Add(alarm);
            // Trimming keeps only the newest MaxHistory entries. For example, the 101st add
            // removes index 0, the oldest.
            if (_history.Count > MaxHistory) _history.RemoveRange(0, _history.Count - MaxHistory);
            Save(); // lock(_gate) 안 — ClearHistory/ApplyDownloaded와 같은 직렬화 경계.
        }
        // Changed and the sync push run outside the lock, so handlers that read History or
        // UnreadCount cannot deadlock on _gate.
        Changed?.Invoke();
        // 로컬 발생을 클라우드로 밀어보낸다.
        SyncSink?.PushUpsert(alarm);

        if (publish)
        {
            // 표시는 <b>저장된(로컬라이즈된) 값</b>으로 한다.
            PublishRaised(alarm, title, routeMailId, routeMailAccount);
        }
        return alarm.Id;
    }

    /// <summary>인앱 토스트·OS 알림(<see cref="WorkflowAlarmRaised"/>)을 발행한다 — 표시 텍스트는 저장된 로컬라이즈 값.</summary>
    private void PublishRaised(WorkflowAlarm alarm, string? rawTitle,
        string? routeMailId = null, string? routeMailAccount = null)
    {
        // 생성 시점에 바인딩이 지연됐어도 버스를 해석해 배너가 나가는 쪽으로 보정한다.
        var bus = ResolveBus();
        if (bus == null) return;
        try
        {
            var title = alarm.LocalizedTitle;
            // 키도 원제도 없던 알림(예: 시스템 경고)은 제목 없는 배너 대신 안전한 기본 제목을 쓴다.
            if (alarm.TitleKey == null && String.IsNullOrWhiteSpace(rawTitle))
            {
                title = InsightLocalizer.L("wf.alarm.notification.defaultSystemTitle");
            }
            bus.Publish(new WorkflowAlarmRaised(
                WorkflowId: SelfOriginWorkflowId,
                RunId: string.Empty,           // 인박스 발행 알림에는 실행 식별자가 없다
                Title: title,
                Body: alarm.LocalizedBody,
                WorkflowName: string.Empty,
                ApprovalRunId: alarm.ApprovalRunId,
                MailId: routeMailId,
                MailAccount: routeMailAccount));
        }
        catch (Exception ex)
        {
            // A publish failure is logged and swallowed. The alarm has already been stored and
            // returned, so the inbox stays consistent.
            Log.Warning(ex, "[WorkflowAlarmCenter] 배너·토스트 발행 실패 — 인박스 적재는 유지");
        }
    }

    private EventBus? ResolveBus()
    {
        var bus = _bus;
        if (bus != null) return bus;
        // 인스턴스 직접 참조로 묶지 않고 서비스 로케이터로 해석한다.
        try { bus = AppServices.Provider?.GetService(typeof(EventBus)) as EventBus; } catch { bus = null; }
        // The resolved bus is cached so later publishes skip the provider lookup.
        if (bus != null) _bus = bus;
        return bus;
    }

    /// <summary>실제 실행이 끝났을 때(성공/실패) 쿨다운 없이 인박스에 적재하고 알림을 띄운다.
    /// <paramref name="success"/> false ⇒ '실패' 톤(<c>exclamationmark.triangle.fill</c>), true ⇒ '성공'(<c>checkmark.circle.fill</c>).
    ///
    /// 제목·본문은 고정 문구이므로 표시 시점에 풀리게 키로도 보관한다.
    /// <paramref name="mailSubject"/>는 사용자 소유의 메일 제목이라 번역하지 않고 원문 그대로 인자로 넣는다.</summary>
    public Guid RaiseExecutionResult(string? workflowName, string? mailSubject, bool success, bool partial = false, bool sendUnverified = false)
    {
        var name = (workflowName ?? String.Empty).Trim();
        var wfName = name.Length == 0 ? InsightLocalizer.L("wf.alarm.notification.defaultTitle") : name;
        var mail = (mailSubject ?? String.Empty).Trim();
        var hasMail = mail.Length > 0;
        // 가능+불가능 공존은 성공이 아니라 부분 실패 — 성공 톤으로 나가면 부분 실패 경고가 묻힌다.
        var (titleKey, bodyKey, icon) = ExecutionAlarmKeys(success, partial, hasMail, sendUnverified);
        var title = InsightLocalizer.L(titleKey, wfName);
        // 발송 미확인 본문은 메일 제목을 인자로 받지 않는다 — 그 밖에는 메일 제목을 본문 인자로 채운다.
        var unverified = hasMail && !sendUnverified;
        var body = unverified ? InsightLocalizer.L(bodyKey, mail) : InsightLocalizer.L(bodyKey);
        return Show(title, body, icon, AlarmGroup.Workflow, titleKey: titleKey, titleArgs: [wfName],
            bodyKey: bodyKey, bodyArgs: unverified ? [mail] : null);
    }

    /// <summary>실행 결과 알림의 제목 키·본문 키·아이콘. <paramref name="sendUnverified"/>가 다른 모든 분기보다 우선한다.</summary>
    internal static (string TitleKey, string BodyKey, string Icon) ExecutionAlarmKeys(
        bool success, bool partial, bool hasMail, bool sendUnverified = false)
    {
        // The unverified-send case is checked first, so it overrides success, partial and failure
        // alike.
        if (sendUnverified)
            return ("wf.alarm.execution.sendUnverifiedTitle", "mail.sendUnverified.checkSent", "exclamationmark.triangle.fill");

        // Partial only changes the outcome when success is true. A failed run reports failure even
        // if partial is set.
        if (success && partial)
            return ("wf.alarm.execution.partialTitle", hasMail ? "wf.alarm.execution.partialBody" : "wf.alarm.execution.partialBodyNoMail", "exclamationmark.circle.fill");

        if (!success)
            return ("wf.alarm.execution.failureTitle", hasMail ? "wf.alarm.execution.failureBody" : "wf.alarm.execution.failureBodyNoMail", "exclamationmark.triangle.fill");

        return ("wf.alarm.execution.successTitle", hasMail ? "wf.alarm.execution.successBody" : "wf.alarm.execution.successBodyNoMail", "checkmark.circle.fill");
    }

    /// <summary>승인 대기(<c>hand.raised.fill</c>)를 인박스에 적재하고 표시한다.</summary>
    public void RaiseApproval(string title, string body, string runId, string icon = "hand.raised.fill")
        => Show(title, body, icon, AlarmGroup.Workflow, approvalRunId: runId);

    /// <summary>알림함의 승인 버튼용 — 결정을 넘긴 뒤 항목을 읽음 처리한다.
    /// 실패하면 항목을 그대로 두어 다시 누를 수 있게 한다.</summary>
    public async Task DecideApprovalAsync(WorkflowApprovalManager approvals, string runId, Guid alarmId, bool approved)
    {
        try
        {
            if (approvals is not null)
                await approvals.DecideAsync(runId, approved);
            // Acknowledge runs only after DecideAsync succeeds. On an exception the alarm stays
            // unread so the user can retry.
            Acknowledge(alarmId);
        }
        catch (Exception ex)
        {
            Log.Warning("[WorkflowAlarm] 알림함 승인 버튼 처리 실패 — 알림 유지(다시 누를 수 있다) ({Kind}) runId={RunId} 승인={Approved}", ex.GetType().Name, runId, approved);
        }
    }

    /// <summary>OS 알림에서 눌린 조치에 해당하는 승인 대기 항목을 골라 처리한다.</summary>
    public async Task DecideApprovalFromOsAsync(WorkflowApprovalManager approvals, string runId, bool approved)
    {
        // 인박스 경로(RaiseApproval)는 항상 같은 runId로 적재된다.
        Guid? alarmId;
        // LastOrDefault picks the newest alarm for the run when several share the same
        // ApprovalRunId.
        lock (_gate) alarmId = _history.LastOrDefault(a => string.Equals(a.ApprovalRunId, runId, StringComparison.Ordinal))?.Id;
        if (alarmId is { } id)
        {
            await DecideApprovalAsync(approvals, runId, id, approved);
            return;
        }
        // If no inbox entry matches (for example, it was trimmed or cleared), the decision is
        // still forwarded, with nothing to acknowledge.
        try
        {
            if (approvals is not null)
                await approvals.DecideAsync(runId, approved);
        }
        catch (Exception ex)
        {
            Log.Warning("[WorkflowAlarm] OS 알림 승인 처리 실패 ({Kind}) runId={RunId} 승인={Approved}", ex.GetType().Name, runId, approved);
        }
    }

    /// <summary>인앱 토스트만 띄우고 인박스에는 적재하지 않는다(일시 통지 — 곧 낡아지는 값).
    ///
    /// 인박스에 적재하면 배지 숫자까지 함께 오르므로 토스트를 배지와 분리해 이 경로로 보낸다.
    /// 반환 식별자가 없으며, 문구는 만드는 시점에 박아 넣는다.</summary>
    public void RaiseTransient(string title, string body)
    {
        var bus = ResolveBus();
        if (bus == null)
        {
            // 버스가 없으면 통지를 포기하되 로그는 남긴다 — 원인 추적 단서.
            Log.Warning("[WorkflowAlarmCenter] 일시 통지 포기 — EventBus 미가용 (title={Title})", title);
            return;
        }
        try
        {
            var t = string.IsNullOrWhiteSpace(title) ? InsightLocalizer.L("wf.alarm.notification.defaultSystemTitle") : title.Trim();
            bus.Publish(new WorkflowAlarmRaised(
                WorkflowId: SelfOriginWorkflowId,
                RunId: string.Empty,
                Title: t,
                Body: body,
                WorkflowName: string.Empty));
            Log.Information("[WorkflowAlarmCenter] 일시 통지 발행 — title={Title} (인박스 비적재)", t);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[WorkflowAlarmCenter] 일시 통지 발행 실패 — 인박스는 애초에 쓰지 않는 경로");
        }
    }

    /// <summary>다른 기기 갱신 도착 시 덮어쓰기 확인용 통지 — 인박스에 적재한다.</summary>
    public Guid RaiseSyncConfirm(int count)
    {
        var title = InsightLocalizer.L("wf.alarm.syncConfirm.title");
        var body = InsightLocalizer.L("wf.alarm.syncConfirm.body", count);
        return Show(title, body, icon: "arrow.down.circle", group: AlarmGroup.Workflow,
            titleKey: "wf.alarm.syncConfirm.title",
            bodyKey: "wf.alarm.syncConfirm.body",
            bodyArgs: [count.ToString(System.Globalization.CultureInfo.InvariantCulture)]);
    }

    // MARK: - 읽음 / 기록 관리

    public void Acknowledge(Guid id)
    {
        WorkflowAlarm? changed = null;
        lock (_gate)
        {
            var a = _history.FirstOrDefault(x => x.Id == id);
            // An unknown id or an already-read alarm returns early, with no save, no Changed event
            // and no push.
            if (a != null && !a.Read)
            {
                a.Read = true;
                a.UpdatedAt = DateTime.Now;
                Save(); // lock(_gate) 안에서 저장 — 백그라운드 쓰레드 충돌 방지.
            }
            else
            {
                return;
            }
            changed = a;
        }
        Changed?.Invoke();
        if (changed != null) SyncSink?.PushUpsert(changed);
    }

    public void MarkAllRead()
    {
        // 바뀐 쪽만 집계·미러한다.
        // 읽음으로 바뀐 쪽에 UpdatedAt를 실어 다른 기기의 '읽지 않음'과의 최신값 경쟁에서 지지 않게 한다.
        List<WorkflowAlarm>? changed = null;
        int total;
        bool saved = true;
        lock (_gate)
        {
            total = _history.Count;
            var stamp = DateTime.Now;
            // Only unread entries get the shared timestamp. Entries that were already read keep
            // their UpdatedAt, so they don't win merges they didn't change.
            foreach (var a in _history.Where(a => !a.Read))
            {
                a.Read = true;
                a.UpdatedAt = stamp;
                (changed ??= []).Add(a);
            }
            if (changed != null)
            {
                saved = Save();
            }
        }
        var nChanged = changed?.Count ?? 0;
        // 싱크 미연결(테스트·부팅 순서)이면 로컬만 바꾸고 서버 미러는 없다.
        var mirrored = nChanged > 0 && SyncSink != null ? nChanged : 0;
        // A failed save is logged but the in-memory state and the sync pushes still go ahead.
        if (!saved)
            Log.Warning("[WorkflowAlarmCenter] 모두 읽음 → {Changed}/{Total}건 · 저장 실패(다음 기동에 읽지 않음으로 돌아올 수 있다) · 서버 미러 {Mirrored}건 예약", nChanged, total, mirrored);
        else
            Log.Information("[WorkflowAlarmCenter] 모두 읽음 → {Changed}/{Total}건 · 서버 미러 {Mirrored}건 예약", nChanged, total, mirrored);
        if (changed == null) return;
        Changed?.Invoke();
        foreach (var a in changed) SyncSink?.PushUpsert(a);
    }

    public string ClearHistoryConfirmTitle => InsightLocalizer.L("wf.alarm.inbox.clearConfirmTitle");
    // 개수는 이력 기준 — UI 목록과 같은 모델.
    public string ClearHistoryConfirmMessage => InsightLocalizer.L("wf.alarm.inbox.clearConfirmMessage", History.Count);
    // 되돌릴 수 없는 작업의 확인 선택지.
    public IReadOnlyList<PromptChoice> ClearHistoryChoices => IrreversibleConfirm.Choices(InsightLocalizer.L("wf.alarm.inbox.clearHistory"));

    // 확인 창 결과 분기 — 0(비우기)일 때만 이력을 지운다.
    public void ClearHistoryIfConfirmed(int picked)
    {
        // Only choice 0 clears. A negative value (no selection) and any other index are logged and
        // leave the history intact.
        if (picked == 0) ClearHistory();
        else Log.Information("[WorkflowAlarmCenter] 이력 비우기 안 함 — {Picked} (이력 {Count}건 그대로)", picked < 0 ? "선택 없음(취소 · 닫기 · 창 사라짐)" : "취소", History.Count);
    }

    public void ClearHistory()
    {
        // 제거된 항목을 서버 삭제 대상으로 밀어보낸다.
        List<Guid> removed;
        bool saved;
        lock (_gate)
        {
            removed = _history.Select(a => a.Id).ToList();
            _deletedIds.UnionWith(removed);
            _history.Clear();
            saved = Save(); // lock(_gate) 안에서 저장 — 백그라운드 쓰레드 충돌 방지.
        }
        // 싱크 미연결(테스트·부팅 순서)이면 로컬만 비우고 서버 삭제는 없다.
        var mirrored = SyncSink != null ? removed.Count : 0;
        if (!saved)
            Log.Warning("[WorkflowAlarmCenter] 이력 비우기 → 로컬 {Removed}건 · 저장 실패(다음 기동에 되살아날 수 있다) · 서버 삭제 {ServerDeletes}건 예약", removed.Count, mirrored);
        else
            Log.Information("[WorkflowAlarmCenter] 이력 비우기 → 로컬 {Removed}건 · 서버 삭제 {ServerDeletes}건 예약", removed.Count, mirrored);
        Changed?.Invoke();
        // A delete is pushed for every id that was removed locally, even if the local save failed.
        foreach (var id in removed) SyncSink?.PushDelete(id);
    }

    /// <summary>알람 이력을 로컬에서만 전량 삭제한다 — 파일을 지우고, 지우지 못하면 빈 내용으로 덮어쓴다.
    /// 서버로 삭제를 보내지 않으므로 다른 기기의 이력은 그대로 남는다.</summary>
    public void WipeLocal()
    {
        int removedCount;
        bool fileDeleted = false;
        lock (_gate)
        {
            removedCount = _history.Count;
            _history.Clear();
            try
            {
                var path = FilePath;
                if (File.Exists(path)) File.Delete(path);
                // Success is judged by the file no longer existing afterwards, not by Delete
                // returning without error.
                fileDeleted = !File.Exists(path);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[WorkflowAlarmCenter] 알람 이력 파일 삭제 실패 — 빈 내용으로 덮어쓰기 시도");
            }
            // Save runs on an empty history. Because of the merge in Save, any displayable entries
            // still on disk are added back before writing.
            if (!fileDeleted)
                Save();
        }
        Log.Information("[WorkflowAlarmCenter] WipeLocal — 알람 이력 {Count}건 로컬 전량 삭제 (fileDeleted={Deleted})", removedCount, fileDeleted);
        Changed?.Invoke();
    }

    // MARK: - 동기화 (LastWriteWins 병합)

    /// <summary>푸시용 스냅숏 — 현재 이력의 복사본.</summary>
    public IReadOnlyList<WorkflowAlarm> SnapshotForSync()
    {
        lock (_gate) return _history.ToList();
    }

    /// <summary>서버 병합: UpdatedAt가 더 최신이면 적용 — 보류 중 로컬 쓰기가 있는 id는 덮어쓰지 않음.
    ///
    /// 승인 식별자(ApprovalRunId)는 기기 국소 값이라 서버 항목으로 덮어쓰지 않고 로컬 항목의 값을 유지한다 —
    /// 그대로 덮어쓰면 다음 폴링이 식별자를 없애 승인 버튼이 동작하지 않는다.
    /// 새로 받은 항목에는 승인 식별자를 두지 않는다.</summary>
    public int ApplyDownloaded(IReadOnlyList<WorkflowAlarm> server, IReadOnlyList<(Guid Id, DateTime DeletedAt)> tombstones, ISet<Guid> pendingIds)
    {
        int applied;
        lock (_gate)
        {
            var byId = new Dictionary<Guid, WorkflowAlarm>();
            foreach (var a in _history) byId[a.Id] = a;

            // 상한이 차 있을 때 가장 오래된 항목보다 오래된 새 항목은 받지 않는다 — 찬 이력을 밀어내지 않도록.
            // 이미 있는 id는 상한과 무관하게 갱신·삭제 반영한다.
            bool atCap = _history.Count >= MaxHistory;
            // The oldest CreatedAt is captured before merging, so the cap test compares against
            // the history as it was when the poll began.
            var oldest = _history.Count > 0 ? _history.Min(a => a.CreatedAt) : DateTime.MinValue;

            applied = 0;
            foreach (var s in server)
            {
                // Ids with pending local writes are skipped for both updates and tombstones, so
                // the local edit is not overwritten before it is pushed.
                if (pendingIds.Contains(s.Id)) continue;
                if (byId.TryGetValue(s.Id, out var existing))
                {
                    // Last-writer-wins: a server copy with an UpdatedAt equal to or older than the
                    // local one is skipped. A tie therefore keeps the local entry.
                    if (s.UpdatedAt <= existing.UpdatedAt) continue;
                    // The server entry replaces the local object wholesale, so the device-local
                    // ApprovalRunId is copied across first. Without this, the approve button on
                    // this device would lose its run id.
                    s.ApprovalRunId = existing.ApprovalRunId;
                }
                else
                {
                    // When the inbox is full (100 entries), a new entry created at or before the
                    // current oldest would only be trimmed away again. It is skipped, and applied
                    // is not counted.
                    if (atCap && s.CreatedAt <= oldest) continue;
                    // A newly received entry never carries an approval id. Approval actions stay
                    // tied to the device that raised them.
                    s.ApprovalRunId = null;
                }

                byId[s.Id] = s;
                applied++;
            }
            // 다른 기기 삭제(묘비) 동기화 — 보류 중이거나 항목 자체가 더 새로운 id는 제외.
            foreach (var (id, deletedAt) in tombstones)
            {
                if (!byId.TryGetValue(id, out var l)) continue;
                // A tombstone removes an entry only if it is newer than the entry's last update
                // and no local write is still pending for that id. An entry edited after the
                // remote delete survives.
                if (pendingIds.Contains(id) || deletedAt <= l.UpdatedAt) continue;
                byId.Remove(id);
                _deletedIds.Add(id);
                applied++;
            }
            // If nothing changed, return before reordering and saving, so a no-op poll neither
            // touches the file nor raises Changed.
            if (applied == 0) return 0;
            var ordered = byId.Values.OrderBy(a => a.CreatedAt).ToList();
            // The merged set can exceed the cap when existing ids were updated alongside new ones.
            // Sorting oldest-first and removing from the front keeps the newest 100.
            if (ordered.Count > MaxHistory) ordered.RemoveRange(0, ordered.Count - MaxHistory);
            _history.Clear();
            _history.AddRange(ordered);
            Save();
        }
        Changed?.Invoke();
        return applied;
    }

    // MARK: - 영속 (재시작 지속성)

    private static string FilePath
    {
        get
        {
            var dir = AppDataFolder.Root;
            // The getter creates the folder on every access, so Load and Save never fail on a
            // missing directory.
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "workflow-alarms.json");
        }
    }

    private void Load()
    {
        try
        {
            var decoded = _historyFile.Load();
            if (decoded == null) return;
            // 표시 내용이 완전히 비어 있는 이력은 적재하지 않는다 — 빈 줄이 쌓이며 배지까지 올리던 원인.
            var meaningful = decoded.Where(a => a.HasDisplayContent).ToList();
            var dropped = decoded.Count - meaningful.Count;
            if (dropped > 0)
                Log.Warning("[WorkflowAlarmCenter] 표시 내용이 없는 알람 {Dropped}/{Total}건 제외 — 빈 줄·헛배지 방지", dropped, decoded.Count);
            var ordered = meaningful.OrderBy(a => a.CreatedAt).ToList();
            if (ordered.Count > MaxHistory) ordered.RemoveRange(0, ordered.Count - MaxHistory);
            _history.Clear();
            _history.AddRange(ordered);
            // The file is rewritten only when the count changed, so an ordinary start performs no
            // write.
            if (ordered.Count != decoded.Count) Save(); // 정리본 반영
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[WorkflowAlarmCenter] 알람 이력 로드 실패 — 빈 인박스로 시작");
        }
    }

    private bool Save()
    {
        try
        {
            // 디스크에만 있는 항목은(지운 id 제외) 이력에 합친 뒤 정렬·상한 정리한다.
            return _historyFile.Save(() => _history.ToList(), disk =>
            {
                foreach (var a in disk.Where(f => f.HasDisplayContent))
                {
                    if (!_history.Any(x => x.Id == a.Id) && !_deletedIds.Contains(a.Id)) _history.Add(a);
                }
                // Re-sorting by CreatedAt after the disk merge keeps the oldest-first order. That
                // order is what lets RemoveRange(0, …) drop the oldest entries when trimming to
                // MaxHistory.
                _history.Sort((x, y) => x.CreatedAt.CompareTo(y.CreatedAt));
                if (_history.Count > MaxHistory) _history.RemoveRange(0, _history.Count - MaxHistory);
            });
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[WorkflowAlarmCenter] 알람 이력 저장 실패 code={Code}", ex.GetType().Name);
            return false;
        }
    }
}
