using System.Collections.Generic;
using System.Linq;
using Lanrera.Windows.AiProposal.Models;
using Lanrera.Windows.AiProposal.Services;
using Lanrera.Windows.Models;
using Lanrera.Windows.Views.Workflow.Model;
using Lanrera.Windows.Views.Workflow.Views;
using Lanrera.Windows.WorkflowEngine.Executors;

namespace Lanrera.Windows.ViewModels;

/// <summary>
/// The approval card state of a mail, with one record per run.
/// </summary>
public sealed record MailProposal(
    bool IsApprovalPending,
    string Question,
    string ProcessSummary,
    string ButtonName,
    string ButtonColorHex,
    string RunId,
    string DraftSubject,
    string DraftBody,
    IReadOnlyList<string> DraftRecipients,
    string ScheduleTitle,
    string ScheduleDate,
    string ScheduleCalendar,
    string ActionType,
    IReadOnlyList<MailProposalRecord> Records)
{
    // A run id may be stored with or without a leading "/", so match either form
    public MailProposalRecord RecordFor(string runId)
    {
        // A null or empty run id matches no record and returns null.
        if (string.IsNullOrEmpty(runId))
        {
            return null;
        }
        // Stripping one leading slash lets "/abc" and "abc" both match a record stored as either
        // "abc" or "/abc".
        string bare = runId.StartsWith('/') ? runId[1..] : runId;
        // When several records match, the first in list order wins; no match gives null.
        return Records.FirstOrDefault(r => r.RunId == bare || r.RunId == "/" + bare);
    }
}

/// <summary>
/// The approval state of one run.
/// </summary>
public sealed record MailProposalRecord(
    string RunId,
    bool IsPending,
    string Question,
    string ProcessSummary,
    string ButtonName,
    string ButtonColorHex,
    string DraftSubject,
    string DraftBody,
    IReadOnlyList<string> DraftRecipients,
    string ScheduleTitle,
    string ScheduleDate,
    string ScheduleCalendar,
    string ActionType,
    IReadOnlyList<OutcomeRowView> NodeOutcomes = null);

/// <summary> Plain-text preview of a mail body. </summary>
public static class MailText
{
    /// <summary>
    /// A null or empty body gives an empty string, so callers never get null back.
    /// </summary>
    public static string Snippet(string html) =>
        string.IsNullOrEmpty(html) ? string.Empty : HTMLTool.Strip(html, HtmlStripOptions.SnippetDecodedFull);
}

/// <summary>
/// Projects the stored action info of a mail into its approval card state.
/// </summary>
public static class MailActions
{
    /// <summary>
    /// The approval state of a mail, or null when there is no mail.
    /// </summary>
    public static MailProposal Of(EmailEntity email) =>
        email == null ? null : Project(EmailActionHelper.ActionInfo(email));

    /// <summary>
    /// The approval state of a mail row, or null when the row is not an <see cref="EmailEntity"/>.
    /// </summary>
    public static MailProposal Of(IMailRow row) =>
        Of(row as EmailEntity);

    /// <summary>The approval state read from a mail action's JSON.</summary>
    public static MailProposal FromJson(string actionJson) =>
        Project(EmailAction.FromJson(actionJson));

    /// <summary>
    /// Only a pending run with at least one node outcome gets outcome rows; a finished run, or one
    /// with a null or empty outcome list, gets null, so the card shows outcomes only while approval
    /// is open.
    /// </summary>
    private static MailProposal Project(EmailAction? a) =>
        a == null ? null : new MailProposal(
            a.IsApprovalPending,
            a.ApprovalQuestion,
            a.ApprovalProcessSummary,
            a.ApprovalButtonName,
            a.ApprovalButtonColor,
            a.ApprovalRunId,
            a.ApprovalDraftSubject,
            a.ApprovalDraftBody,
            a.ApprovalDraftRecipients,
            a.ApprovalScheduleTitle,
            a.ApprovalScheduleDate,
            a.ApprovalScheduleCalendar,
            a.ApprovalActionType,
            a.ApprovalRecords
                .Select(r => new MailProposalRecord(
                    r.RunId,
                    r.IsPending,
                    r.Question,
                    r.ProcessSummary,
                    r.ButtonName,
                    r.ButtonColor,
                    r.DraftSubject,
                    r.DraftBody,
                    r.DraftRecipients,
                    r.ScheduleTitle,
                    r.ScheduleDate,
                    r.ScheduleCalendar,
                    r.ActionType,
                    r.IsPending && r.NodeOutcomes is { Count: > 0 }
                        ? NodeOutcomeRows.Project(r.NodeOutcomes)
                        : null))
                .ToList());
}
