/*
 * Classifies what a workflow node produced, such as drafts, filter decisions, query results,
 * documents or alarms, with a Generic member beside the specific kinds.
 */
using System.Text.Json;
using Lanrera.Windows.WorkflowEngine.Core;
using Lanrera.Windows.WorkflowEngine.Config;

namespace Lanrera.Windows.Views.Workflow.Model;

public enum NodeOutcomeKind
{
    Trigger,
    DraftMail,
    BulkMail,
    FilterDecision,
    RecipientSuggestion,
    MailEdit,
    MailClassification,
    MailQueryResult,
    MailSummary,
    ScheduleProposal,
    ScheduleCreated,
    Attachment,
    Document,
    DataRows,
    WebContent,
    ApiResult,
    FileResult,
    Alarm,
    Approval,
    End,
    Generic,
    MailAggregate,
}
