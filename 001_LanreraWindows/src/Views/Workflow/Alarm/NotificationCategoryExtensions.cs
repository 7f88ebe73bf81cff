/*
 * Maps each notification kind to its localized title and detail text, its default on/off state and
 * the fixed key its setting is stored under. The preference store reads DefaultEnabled and
 * StorageKey together, so a kind with no saved entry falls back to its default.
 */
using Lanrera.Windows.Insights;

namespace Lanrera.Windows.Views.Workflow.Alarm;

public static class NotificationCategoryExtensions
{
    /// <summary>
    /// Unknown values, such as an integer cast outside the enum, show their enum text instead of a
    /// localized title.
    /// </summary>
    public static string Title(this NotificationCategory category) => category switch
    {
        NotificationCategory.WorkflowAlarm => InsightLocalizer.L("wf.alarm.category.workflowAlarm.title"),
        NotificationCategory.WorkflowApproval => InsightLocalizer.L("wf.alarm.category.workflowApproval.title"),
        NotificationCategory.NewMail => InsightLocalizer.L("wf.alarm.category.newMail.title"),
        NotificationCategory.OrganizationChange => InsightLocalizer.L("wf.alarm.category.organizationChange.title"),
        NotificationCategory.CalendarUpcoming => InsightLocalizer.L("wf.alarm.category.calendarUpcoming.title"),
        _ => category.ToString()
    };

    /// <summary>
    /// Unlike Title, an unknown value gets an empty detail.
    /// </summary>
    public static string Detail(this NotificationCategory category) => category switch
    {
        NotificationCategory.WorkflowAlarm => InsightLocalizer.L("wf.alarm.category.workflowAlarm.detail"),
        NotificationCategory.WorkflowApproval => InsightLocalizer.L("wf.alarm.category.workflowApproval.detail"),
        NotificationCategory.NewMail => InsightLocalizer.L("wf.alarm.category.newMail.detail"),
        NotificationCategory.OrganizationChange => InsightLocalizer.L("wf.alarm.category.organizationChange.detail"),
        NotificationCategory.CalendarUpcoming => InsightLocalizer.L("wf.alarm.category.calendarUpcoming.detail"),
        _ => string.Empty
    };

    public static bool DefaultEnabled(this NotificationCategory category) => category switch
    {
        NotificationCategory.WorkflowAlarm => true,
        NotificationCategory.WorkflowApproval => true,
        _ => false
    };

    /// <summary>
    /// These strings are the dictionary keys in the saved settings file. Renaming one makes a
    /// previously saved choice unreachable, so that kind reverts to DefaultEnabled.
    /// </summary>
    public static string StorageKey(this NotificationCategory category) => category switch
    {
        NotificationCategory.WorkflowAlarm => "workflowAlarm",
        NotificationCategory.WorkflowApproval => "workflowApproval",
        NotificationCategory.NewMail => "newMail",
        NotificationCategory.OrganizationChange => "organizationChange",
        NotificationCategory.CalendarUpcoming => "calendarUpcoming",
        _ => category.ToString()
    };
}
