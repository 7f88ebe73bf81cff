using Lanrera.Windows.Insights;

namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// <b>Mail edit read-tracking seam</b>: the row-open/unread-transition step of the mail
/// edit path, kept in one place instead of repeating <c>recorder.RecordAsync</c> at each
/// call site.
/// </summary>
public static class MailEditReadTrackingTool
{
    /// <summary>
    /// Records the open as a read transition. A null recorder or empty id/account is a
    /// silent no-op (returns false).
    /// </summary>
    public static async Task<bool> RecordAsync(string emailId, string accountEmail,
        string source, string? actionType = null,
        ReadTrackingRecorder? recorder = null, CancellationToken ct = default)
    {
        // Checks run before any await, so a no-op returns false without touching the recorder.
        if (recorder is null || string.IsNullOrEmpty(emailId) || string.IsNullOrEmpty(accountEmail))
            return false;

        // Recorder exceptions and cancellation propagate to the caller; true means only that the
        // call completed.
        await recorder.RecordAsync(emailId, accountEmail, source, actionType, ct).ConfigureAwait(false);
        return true;
    }
}
