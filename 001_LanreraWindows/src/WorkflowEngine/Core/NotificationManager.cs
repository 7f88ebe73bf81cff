using System.Globalization;
using Lanrera.Windows.Views.Workflow.Alarm;
using Lanrera.Windows.WorkflowEngine.Models;
using Serilog;

namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// 알림/승인 노드의 발송 표면.
///
/// 채널: 실제 발송은 알림 센터 인박스(<c>WorkflowAlarmCenter.Show</c> / <c>RaiseApproval</c>)
/// 로 이루어지며, 요청 채널이 무엇이든 발송 채널은 "nsuser" 로 보고된다.
///
/// suppression 은 게이트의 <see cref="NotifyDispatchGateTool.Decide"/> 로 발송 이전에
/// 판정하며, 이 경우 결과 채널 표시는 "suppressed" 다.
/// </summary>
public sealed class NotificationManager
{
    /// <summary>
    /// 노드 출력으로 공개되는 키 목록.
    /// </summary>
    public static readonly IReadOnlySet<string> PublicOutputKeys =
        new HashSet<string> { "dispatch_id", "dispatched_at", "channel_used" };

    private static string ResolveChannel(string requested)
    {
        // Every requested channel resolves to "nsuser", which keeps ChannelUsed limited to
        // "nsuser" or "suppressed".
        return "nsuser";
    }

    /// <summary>
    /// priority(high/normal/low) → 알림 인터럽션 레벨.
    /// </summary>
    private static NotificationInterruptionLevel MapPriority(string priority)
    {
        // A null priority counts as "normal", and matching ignores case, so "HIGH" maps to
        // TimeSensitive and any unrecognized value maps to Active.
        return (priority ?? "normal").ToLowerInvariant() switch
        {
            "high" => NotificationInterruptionLevel.TimeSensitive,
            "low" => NotificationInterruptionLevel.Passive,
            _ => NotificationInterruptionLevel.Active,
        };
    }

    /// <summary>ISO-8601 UTC 타임스탬프.</summary>
    private static string NowIso()
    {
        // The invariant culture and literal 'T'/'Z' give a fixed shape, for example
        // "2024-01-05T09:30:00Z". There are no fractional seconds, so two dispatches in the same
        // second share a timestamp.
        return DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// 일반 알림을 사용자에게 발송. 성공 시 발송 메타데이터, 게이트 Reject(채널 미등록)
    /// 시 <see cref="NotificationException"/>(reason=UnknownChannel).
    /// </summary>
    public Task<NotificationDispatchResult> NotifyUserAsync(
        string title,
        string body,
        string channel,
        string? priority = null,
        string? actionUrl = null)
    {
        // 적합성 게이트 판정.
        var decision = NotifyDispatchGateTool.Decide(channel, NotificationCategory.WorkflowAlarm);
        // The gate verdict is checked before anything else, so a rejected channel throws before a
        // timestamp is taken or any inbox row is written.
        if (decision.Outcome == NotifyDispatchOutcome.Reject)
        {
            // The gate's Message becomes the exception message as it is, and the null-forgiving
            // operator assumes the gate always sets Message on Reject.
            throw NotificationException.UnknownChannel(decision.Message!);
        }

        // 판정 시각은 suppress/발송 양쪽에 공유한다.
        var now = NowIso();
        // A suppressed result still gets a fresh DispatchId and the shared timestamp, so callers
        // can tell it apart from a real send only by Suppressed or ChannelUsed.
        if (decision.Outcome == NotifyDispatchOutcome.Suppressed)
        {
            return Task.FromResult(new NotificationDispatchResult
            {
                DispatchId = Guid.NewGuid().ToString(),
                DispatchedAt = now,
                ChannelUsed = "suppressed",
                Suppressed = true,
                Reason = decision.Message,
            });
        }

        // 요청 채널을 실제 발송 채널로 해소.
        var deliveredChannel = ResolveChannel(channel);
        // The interruption level is only written to the debug log below and is not passed to Show.
        var interruption = MapPriority(priority);

        if (!string.IsNullOrEmpty(actionUrl))
        {
            // action_url 은 인박스 알람에 실리지 않으므로 로그만 남긴다.
            Log.Debug(
                "[NotificationManager] action_url 은 Windows 인박스 알람에 실리지 않는다 — 무시함 url={Url}",
                actionUrl);
        }

        // 알림 센터(인박스)에 행을 기록한다. Show 실패는 즉시 DispatchFailed.
        try
        {
            // Any exception from Show becomes DispatchFailed, which keeps only the inner message
            // and drops the original exception.
            WorkflowAlarmCenter.Shared.Show(title, body, "bell.badge.fill", AlarmGroup.Workflow);
        }
        catch (Exception error)
        {
            throw NotificationException.DispatchFailed(error.Message);
        }

        Log.Debug(
            "[NotificationManager] notify_user 발송 — channel={Channel} level={Level}",
            deliveredChannel,
            interruption);
        // The DispatchId is a new Guid on every call, so repeating a notification never reuses an
        // id.
        return Task.FromResult(new NotificationDispatchResult
        {
            DispatchId = Guid.NewGuid().ToString(),
            DispatchedAt = now,
            ChannelUsed = deliveredChannel,
        });
    }

    /// <summary>
    /// 승인 대기 알림을 승인 카테고리 알람 행 1건으로 발행한다.
    /// </summary>
    public Task<NotificationDispatchResult> NotifyApprovalPendingAsync(
        string title,
        string body,
        string runId,
        string? priority = "high")
    {
        var decision = NotifyDispatchGateTool.Decide(
            "nsuser",
            NotificationCategory.WorkflowApproval);
        var now = NowIso();
        // Any outcome other than Deliver, including Reject, returns a suppressed result here instead
        // of throwing, so callers of the approval path never see UnknownChannel from the gate.
        if (decision.Outcome != NotifyDispatchOutcome.Deliver)
        {
            // 발송 판정이 아니면(suppress·Reject 모두) 발송·인박스 없이 suppressed 결과를 돌려준다.
            return Task.FromResult(new NotificationDispatchResult
            {
                DispatchId = Guid.NewGuid().ToString(),
                DispatchedAt = now,
                ChannelUsed = "suppressed",
                Suppressed = true,
                Reason = decision.Message,
            });
        }

        // The level is computed only after the gate allows sending, and it is used only for
        // logging.
        var interruption = MapPriority(priority);

        try
        {
            // RaiseApproval receives runId, so approval rows can be traced back to the run they
            // belong to.
            WorkflowAlarmCenter.Shared.RaiseApproval(title, body, runId, "hand.raised.fill");
        }
        catch (Exception error)
        {
            throw NotificationException.DispatchFailed(error.Message);
        }

        Log.Debug(
            "[NotificationManager] 승인 대기 알림 발행 — runId={RunId} level={Level}",
            runId,
            interruption);

        return Task.FromResult(new NotificationDispatchResult
        {
            DispatchId = Guid.NewGuid().ToString(),
            DispatchedAt = now,
            ChannelUsed = "nsuser",
        });
    }

    /// <summary>
    /// 이전 노드 상태 요약 — 상태 훅이 연결되어 있지 않아 항상
    /// <see cref="NotificationException.PriorStateUnavailable"/> 을 던진다.
    /// </summary>
    public Task<Dictionary<string, object?>> SummarizePriorNodeStateAsync(string nodeId)
    {
        throw NotificationException.PriorStateUnavailable();
    }

    /// <summary>
    /// No-op cancel hook.
    /// </summary>
    public void Cancel()
    {
    }

    public void Dispose()
    {
    }
}

/// <summary>
/// 워크플로우 단위 <see cref="NotificationManager"/> 레지스트리.
/// </summary>
public sealed class NotificationManagerRegistry
{
    /// <summary>lock 아래에서 워크플로우별 <see cref="NotificationManager"/> 보관.</summary>
    private readonly object _lock = new();
    private readonly Dictionary<string, NotificationManager> _managers = new();

    /// <summary>레지스트리 공유 인스턴스.</summary>
    public static NotificationManagerRegistry Shared { get; } = new();

    /// <summary>
    /// 현재 레지스트리에 생성된 <see cref="NotificationManager"/> 수.
    /// </summary>
    public int ActiveWorkflowCount
    {
        get
        {
            // The count is read under the same lock as the writes, so it reflects a consistent map
            // state.
            lock (_lock) return _managers.Count;
        }
    }

    /// <summary>
    /// The private constructor makes Shared the only instance.
    /// </summary>
    private NotificationManagerRegistry()
    {
    }

    /// <summary>
    /// 워크플로우 단위로 NotificationManager 를 lazy 생성해 돌려준다.
    /// </summary>
    public NotificationManager Manager(string workflowId)
    {
        lock (_lock)
        {
            // Check-then-insert runs under one lock, so concurrent callers with the same
            // workflowId share a single manager.
            if (_managers.TryGetValue(workflowId, out var existing))
                return existing;
            var created = new NotificationManager();
            _managers[workflowId] = created;
            return created;
        }
    }

    /// <summary>
    /// Removes and disposes the workflow's NotificationManager if present.
    /// </summary>
    public void Dispose(string workflowId)
    {
        NotificationManager? manager;
        lock (_lock)
        {
            // The entry is removed under the lock, but Dispose runs outside it, so manager cleanup
            // never blocks other registry calls. An unknown id leaves manager null and does
            // nothing.
            _managers.Remove(workflowId, out manager);
        }

        manager?.Dispose();
    }

    public void DisposeAll()
    {
        List<NotificationManager> all;
        lock (_lock)
        {
            // The managers are copied before Clear, so they can be disposed after the lock is
            // released. A Manager call racing with this gets a new manager that is not part of
            // this batch.
            all = _managers.Values.ToList();
            _managers.Clear();
        }

        foreach (var manager in all)
        {
            manager.Dispose();
        }
    }
}

/// <summary>
/// 알림 발송 결과.
/// </summary>
public sealed class NotificationDispatchResult
{
    public required string DispatchId { get; init; }

    public required string DispatchedAt { get; init; }

    /// <summary>
    /// 발송 채널 — nsuser 또는 suppressed.
    /// </summary>
    public required string ChannelUsed { get; init; }

    public bool Suppressed { get; init; }

    public string? Reason { get; init; }
}

/// <summary>
/// 알림 발송 예외.
/// </summary>
public sealed class NotificationException : Exception
{
    /// <summary>실패 원인 카테고리.</summary>
    public NotificationErrorReason Reason { get; }

    private NotificationException(NotificationErrorReason reason, string message)
        : base(message)
    {
        Reason = reason;
    }

    public static NotificationException PermissionDenied()
    {
        return new NotificationException(
            NotificationErrorReason.PermissionDenied,
            "Failed to send notification: the user denied notification permission.");
    }

    /// <summary>
    /// The gate's text passes through unchanged, so the message has no "Failed to send
    /// notification" prefix, unlike DispatchFailed.
    /// </summary>
    public static NotificationException UnknownChannel(string message)
    {
        // message = 게이트 Message 그대로 사용한다.
        return new NotificationException(NotificationErrorReason.UnknownChannel, message);
    }

    public static NotificationException PriorStateUnavailable()
    {
        return new NotificationException(
            NotificationErrorReason.PriorStateUnavailable,
            "Failed to retrieve prior node state: Prior node state hook not connected — to be implemented in a later phase");
    }

    public static NotificationException DispatchFailed(string detail)
    {
        return new NotificationException(
            NotificationErrorReason.DispatchFailed,
            $"Failed to send notification: {detail}");
    }
}
