using Lanrera.Windows.EmailLogic;
using Lanrera.Windows.WorkflowEngine.Config;
using Lanrera.Windows.WorkflowEngine.Core;
using Lanrera.Windows.WorkflowEngine.Mcp;

namespace Lanrera.Windows.WorkflowEngine.Executors;

/// <summary>
/// Members with a default body return null unless an implementation overrides them, so callers must
/// handle their absence.
/// </summary>
public interface IWorkflowEngineServices
{
    IWorkflowAiClient AiClient { get; }
    IWorkflowDataSheetStore DataSheetStore { get; }
    IWorkflowMailSendService MailSend { get; }
    IWorkflowMailboxCommands Mailbox { get; }

    /// <summary>메일 view 질의 source. 기본값 null.</summary>
    IWorkflowMailQuerySource? MailQuery => null;

    /// <summary>MailAction 변경 store. 기본값 null.</summary>
    IWorkflowMailActionStore? MailActionStore => null;

    /// <summary>MCP 연락처 façade. 기본값 null.</summary>
    IMcpContactService? Contacts => null;

    /// <summary>mail-as-workflow 읽음 추적 기록기. 기본값 null.</summary>
    Insights.ReadTrackingRecorder? ReadTracking => null;
    IWorkflowCalendarBridge Calendar { get; }
    IWorkflowAttachmentSource AttachmentSource { get; }

    /// <summary>send_email 첨부 게이트. 기본값 null.</summary>
    AttachmentGateService? AttachmentGates => null;
    IWorkflowDraftStore DraftStore { get; }
    IRecipientResolver RecipientResolver { get; }
    IWorkflowDocumentStore DocumentStore { get; }

    /// <summary>수신자 이력 통계. 기본값 null.</summary>
    ISentRecipientHistory? SentHistory => null;
}

/// <summary>
/// Only Subject, Email, BodyPlainText, Timestamp and IsOutgoing are required; the remaining fields
/// default to null or false when a source does not supply them.
/// </summary>
public sealed record WorkflowMailSnapshot(
    string Subject,
    string Email,
    string BodyPlainText,
    DateTime? Timestamp,
    bool IsOutgoing,
    string? Id = null,
    string? RfcMessageID = null,
    bool HasAttachment = false,
    bool IsRead = false,
    bool IsFlagged = false);
