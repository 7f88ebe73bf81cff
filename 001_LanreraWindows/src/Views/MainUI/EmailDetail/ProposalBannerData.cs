/*
 * Immutable record holding one run's proposal for an email: button look, question, summary, a
 * draft mail, a schedule entry, the action type and per-node outcomes.
 */
using Lanrera.Windows.Views.Workflow.Views;

namespace Lanrera.Windows.Views.MainUI.EmailDetail;

/// <summary>
/// Record equality compares the two list members by their own Equals, not element by element.
/// </summary>
public sealed record ProposalBannerData(
    string RunId,
    string EmailId,
    string ButtonName,
    string ButtonColorHex,
    string Question,
    string ProcessSummary,
    string DraftSubject,
    string DraftBody,
    IReadOnlyList<string> DraftRecipients,
    string ScheduleTitle,
    string ScheduleDate,
    string ScheduleCalendar,
    string ActionType,
    IReadOnlyList<OutcomeRowView> NodeOutcomes);
