using System.Linq;
using Lanrera.Windows.Views.Workflow.Alarm;

namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// Decision outcome of the desktop notification send-side gate.
/// </summary>
public enum NotifyDispatchOutcome
{
    /// <summary>Channel allowed and category enabled → deliver.</summary>
    Deliver,
    /// <summary>Unknown channel → reject.</summary>
    Reject,
    /// <summary>The user turned off this notification category in Settings → skip delivery and return the fixed text.</summary>
    Suppressed,
}

public readonly record struct NotifyDispatchDecision(
    NotifyDispatchOutcome Outcome,
    string? Message);

/// <summary>
/// Pure decision of the desktop notification send-side gate:
///  · unknown channel → Reject;
///  · category turned off by the user in Settings → Suppressed (fixed text, do not retry);
///  · otherwise → Deliver.
/// </summary>
public static class NotifyDispatchGateTool
{
    /// <summary>
    /// The channel match is ordinal and case-sensitive, so "APNS" is rejected.
    /// </summary>
    private static readonly string[] AllowedChannels = { "apns", "nsuser", "inapp" };

    public static NotifyDispatchDecision Decide(string channel, NotificationCategory category)
    {
        // The channel is checked first, so an unknown channel is rejected even when the category
        // is turned off.
        if (!AllowedChannels.Contains(channel))
            return new NotifyDispatchDecision(NotifyDispatchOutcome.Reject,
                $"Failed to send notification: Unknown channel: {channel} (only apns|nsuser|inapp are allowed)");
        // Suppressed carries a fixed message telling the caller not to retry; only Deliver comes
        // with no message.
        if (!NotificationPreferences.Shared.IsEnabled(category))
            return new NotifyDispatchDecision(NotifyDispatchOutcome.Suppressed,
                "The user turned off workflow notifications, so nothing was delivered. Do not retry.");
        return new NotifyDispatchDecision(NotifyDispatchOutcome.Deliver, null);
    }
}
