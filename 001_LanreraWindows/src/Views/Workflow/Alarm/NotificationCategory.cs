/*
 * Categorizes the notifications the app raises: workflow alarms and approvals, new mail,
 * organization changes and upcoming calendar events.
 */
using Microsoft.Win32;
using System.Text.Json;
using Lanrera.Windows.Models;
using Lanrera.Windows.Services;
using Lanrera.Windows.Views.Workflow.Components;
using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Windows.Views.Workflow.Alarm;

public enum NotificationCategory
{
    WorkflowAlarm,
    WorkflowApproval,
    NewMail,
    OrganizationChange,
    CalendarUpcoming,
}
