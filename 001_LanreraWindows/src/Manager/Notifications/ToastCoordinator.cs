using Lanrera.Windows.AiProposal.Services;
using Lanrera.Windows.Core;
using Lanrera.Windows.EmailLogic;
using Lanrera.Windows.Insights;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.WorkflowEngine.Core;
using Serilog;

namespace Lanrera.Windows.Manager.Notifications;

/// <summary>Requested when the user opens a mail from the OS notification.</summary>
public sealed record OpenMailFromNotification(string MailId, string Account) : AppEvent;

/// <summary>Turns in-app domain events into OS notifications.</summary>
public sealed class ToastCoordinator : IDisposable
{
    private readonly ISystemNotifier? _notifier;
    private readonly RemindScheduler? _reminders;
    private readonly IDisposable _remindSub;
    private readonly IDisposable _alarmSub;
    private readonly IDisposable _remindScheduledSub;
    private IDisposable? _remindCancelledSub;
    private EventBus? _bus;
    private readonly ScheduledMessageManager? _scheduled;

    public ToastCoordinator(EventBus bus, ScheduledMessageManager scheduledMessages,
        ISystemNotifier? notifier, RemindScheduler? reminders = null)
    {
        _notifier = notifier;
        _reminders = reminders;
        try
        {
            // Immediately-due/overdue reminder → alert at once.
            _remindSub = bus.On<RemindFiredEvent>().Subscribe(ev => Present(n => n.ShowDue(
                RemindScheduler.OsNotificationId(ev.Id, ev.EmailId, ev.AccountEmail),
                InsightLocalizer.L(ev.Overdue ? "remind.overdueTitle" : "remind.title"), ev.Title)));

            // Future reminder → register an OS-managed alarm.
            _remindScheduledSub = bus.On<RemindScheduled>().Subscribe(ev => Present(n =>
                n.ScheduleAt(RemindScheduler.OsNotificationId(ev.Id, ev.EmailId, ev.AccountEmail),
                    InsightLocalizer.L("remind.title"), ev.Title, new DateTimeOffset(ev.FireAt))));

            // Cancelled reminder → drop the pending OS alarm.
            _remindCancelledSub = bus.On<RemindCancelled>().Subscribe(ev => Present(n =>
                n.CancelScheduled(RemindScheduler.OsNotificationId(ev.Id, ev.EmailId, ev.AccountEmail))));

            _alarmSub = bus.On<WorkflowAlarmRaised>().Subscribe(ev =>
            {
                // A mail-linked alarm always opens the mail, even when it also carries an approval
                // run id.
                if (!string.IsNullOrEmpty(ev.MailId))
                {
                    // A missing account is passed on as an empty string, never null.
                    Present(n => n.ShowMail(ev.Title, ev.Body, ev.MailId!, ev.MailAccount ?? ""));
                    return;
                }
                // Approval = workflow paused for a human decision, with approve/reject buttons;
                // otherwise it's informational.
                if (string.IsNullOrEmpty(ev.ApprovalRunId))
                {
                    ShowSystemBanner(ev.Title, ev.Body);
                    return;
                }
                Present(n => n.ShowApproval(ev.Title, ev.Body, ev.ApprovalRunId!,
                    InsightLocalizer.L("wf.notif.approveAction"), InsightLocalizer.L("wf.notif.rejectAction")));
            });

            _scheduled = scheduledMessages;
            _scheduled.MessageDue += OnScheduledMessageDue;
            // The notifier is dereferenced here without a null check; with a null notifier this
            // throws, the catch logs it, and the later wiring (bus, MailTapped, reminder resync)
            // never happens.
            _notifier.ApprovalDecided += OnApprovalDecided;
            // The bus is stored only after the notifier wiring, so if that throws, a later mail
            // tap publishes nothing.
            _bus = bus;
            _notifier.MailTapped += OnMailTapped;

            // The OS reminder schedule is app-wide, so whenever the account's data folder
            // switches, re-sync it: cancel all OS alarms and re-register this account's
            // still-future reminders.
            if (_reminders != null)
            {
                // The first sync runs at construction, and again on every data-folder switch
                // through the subscription below.
                ResyncReminders();
                AccountDataFolder.Subscribe(this, s => s.ResyncReminders());
            }
        }
        catch (Exception ex) { Log.Warning(ex, "[SystemToast] 이벤트 구독 실패"); }
    }

    private void OnMailTapped(string mailId, string account)
    {
        // Only a privacy tag of the mail id is logged, never the raw id or the account.
        Log.Information("[SystemToast] 새 메일 알림 누름 mail={Mail}", LogPrivacy.MailTag(mailId));
        _bus?.Publish(new OpenMailFromNotification(mailId, account));
    }

    private void OnScheduledMessageDue(ScheduledMessage message)
    {
        ShowSystemBanner(ScheduledMessageManager.NotificationTitle, message.Content);
    }

    /// <summary>Rebuild the OS reminder schedule for the *current* account: cancel all
    /// scheduled OS alarms and re-register the reminders that are still in the future.</summary>
    private void ResyncReminders()
    {
        var list = _reminders?.PendingItems;
        if (list == null) return;
        var now = DateTime.Now;
        // Only reminders whose FireAt is strictly later than now are re-registered; one due this
        // instant is dropped rather than scheduled for a time already past.
        var future = list.Where(i => i.FireAt > now).ToList();
        Log.Information("[SystemToast] 맡긴 알림 다시 맞춤 pending={Pending} future={Future}", list.Count, future.Count);
        Present(n =>
        {
            // Cancel runs before re-registering inside the same posted action, so alarms belonging
            // to the previous account never survive a switch.
            n.CancelAllScheduled();
            foreach (var item in future)
                n.ScheduleAt(RemindScheduler.OsNotificationId(item.Id, item.EmailId, item.AccountEmail),
                    InsightLocalizer.L("remind.title"), item.Title, new DateTimeOffset(item.FireAt));
        });
    }

    /// <summary>The user tapped Approve / Reject on a workflow-approval notification — decide it
    /// right away (no need to open the app). The approval manager is resolved from the service
    /// provider; without it the decision is dropped.</summary>
    private void OnApprovalDecided(string runId, bool approved)
    {
        Log.Information("[SystemToast] OS 알림 승인 단추 runId={RunId} approved={Approved}", runId, approved);
        var approvals = AppServices.Provider?.GetService(typeof(WorkflowApprovalManager)) as WorkflowApprovalManager;
        if (approvals == null) { Log.Warning("[SystemToast] OS 알림 승인 단추 버림 — 승인 매니저 없음 runId={RunId}", runId); return; }
        // The returned task is not awaited, so the tap handler returns at once and any failure
        // stays inside the decision call.
        Lanrera.Windows.Views.Workflow.Alarm.WorkflowAlarmCenter.Shared.DecideApprovalFromOsAsync(approvals, runId, approved);
    }

    private void ShowSystemBanner(string title, string body) => Present(n => n.Show(title, body));

    /// <summary>Hop to the UI thread (no-op when there's no notifier). OS notifications are
    /// shown there via the notifier.</summary>
    private void Present(Action<ISystemNotifier> act)
    {
        var notifier = _notifier;
        // Without a notifier every presentation is silently skipped, including the reminder
        // resync.
        if (notifier == null) return;
        try
        {
            // The inner catch guards the UI-thread callback itself; the outer one only covers a
            // failure to post, since an exception inside the callback would not come back here.
            UiThread.Post(() => { try { act(notifier); } catch (Exception ex) { Log.Warning(ex, "[SystemToast] 표시 실패"); } });
        }
        catch (Exception ex) { Log.Warning(ex, "[SystemToast] 화면 스레드 마샬 실패"); }
    }

    public void Dispose()
    {
        _remindSub?.Dispose();
        _remindScheduledSub?.Dispose();
        _remindCancelledSub?.Dispose();
        _alarmSub?.Dispose();
        // Handlers are detached in Dispose so the scheduled-message manager and notifier stop
        // calling into this instance; the data-folder subscription is not detached here.
        if (_scheduled != null) _scheduled.MessageDue -= OnScheduledMessageDue;
        if (_notifier != null) _notifier.ApprovalDecided -= OnApprovalDecided;
        if (_notifier != null) _notifier.MailTapped -= OnMailTapped;
    }
}
