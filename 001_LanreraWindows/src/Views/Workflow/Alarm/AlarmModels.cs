/*
 * Defines the notification kinds and the alarm-list tab record, which carries a title, total and
 * unread counts, and whether it is selected.
 */
namespace Lanrera.Windows.Views.Workflow.Alarm;

/// <summary>알림 종류</summary>
public enum NotificationCategory
{
    WorkflowAlarm,
    WorkflowApproval,
    NewMail,
    OrganizationChange,
    CalendarUpcoming
}

/// <summary>알람 목록 탭 — 표시/카운트</summary>
public sealed record AlarmTab(string Key, string Title, int Total, int Unread, bool IsSelected);
