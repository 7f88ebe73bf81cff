namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>The mail summary of a run's trigger mail, read from the workflow's summary manager.</summary>
public static class WorkflowExecutionContextMailSummaryExtensions
{
    /// <summary>
    /// The mail summary report of the trigger mail, when a mail summary node of this workflow has
    /// summarized it in this cycle; null otherwise.
    /// </summary>
    public static async Task<MailSummaryReport?> MailSummaryReportAsync(this WorkflowExecutionContext context)
    {
        var emailId = context.TriggerEmail.Id;
        if (string.IsNullOrEmpty(emailId)) return null;
        try
        {
            return await MailSummaryManagerRegistry.Shared.Manager(context.Workflow.Id).GetMailSummaryAsync(emailId, null).ConfigureAwait(false)
                as MailSummaryReport;
        }
        catch (MailSummaryException)
        {
            return null;
        }
    }

    /// <summary>The summary text of <see cref="MailSummaryReportAsync"/>; empty when there is none.</summary>
    public static async Task<string> MailSummaryTextAsync(this WorkflowExecutionContext context) =>
        (await context.MailSummaryReportAsync().ConfigureAwait(false))?.Summary ?? string.Empty;
}
