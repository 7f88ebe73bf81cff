/*
 * Bundles the services a workflow run can draw on into one object that implements
 * IWorkflowEngineServices. Only the AI client is required. Every other service is optional and
 * stays null when the caller leaves it out, so code reading these properties has to allow for
 * null. The sent-recipient history is stored as a factory rather than an instance and is produced
 * each time the property is read.
 */
using Lanrera.Windows.EmailLogic;
using Lanrera.Windows.WorkflowEngine.Executors;
using Lanrera.Windows.WorkflowEngine.Mcp;

namespace Lanrera.Windows.WorkflowEngine.Core;

public sealed class WorkflowEngineServices : IWorkflowEngineServices
{
    /// <summary>
    /// Held as a factory so the history object is obtained when it is read, not fixed when this
    /// container is built.
    /// </summary>
    private readonly Func<ISentRecipientHistory>? _sentHistory;

    public IWorkflowAiClient AiClient { get; }
    public IWorkflowDataSheetStore? DataSheetStore { get; }
    public IWorkflowMailSendService? MailSend { get; }
    public IWorkflowMailboxCommands? Mailbox { get; }
    public IWorkflowCalendarBridge? Calendar { get; }
    public IWorkflowAttachmentSource? AttachmentSource { get; }
    public IWorkflowDraftStore? DraftStore { get; }
    public IRecipientResolver? RecipientResolver { get; }
    public IWorkflowDocumentStore? DocumentStore { get; }
    public IWorkflowMailQuerySource? MailQuery { get; }
    public IMcpContactService? Contacts { get; }
    public IWorkflowMailActionStore? MailActionStore { get; }
    public Insights.ReadTrackingRecorder? ReadTracking { get; }
    public AttachmentGateService? AttachmentGates { get; }

    /// <summary>
    /// Calls the factory on every read, so two reads may return different instances. The result is
    /// null when no factory was supplied.
    /// </summary>
    public ISentRecipientHistory? SentHistory => _sentHistory?.Invoke();

    public WorkflowEngineServices(
        IWorkflowAiClient aiClient,
        IWorkflowDataSheetStore? dataSheetStore = null,
        IWorkflowMailSendService? mailSend = null,
        IWorkflowMailboxCommands? mailbox = null,
        IWorkflowCalendarBridge? calendar = null,
        IWorkflowAttachmentSource? attachmentSource = null,
        IWorkflowDraftStore? draftStore = null,
        IRecipientResolver? recipientResolver = null,
        IWorkflowDocumentStore? documentStore = null,
        IWorkflowMailQuerySource? mailQuery = null,
        IMcpContactService? contacts = null,
        IWorkflowMailActionStore? mailActionStore = null,
        Insights.ReadTrackingRecorder? readTracking = null,
        AttachmentGateService? attachmentGates = null,
        Func<ISentRecipientHistory>? sentHistory = null)
    {
        _sentHistory = sentHistory;
        ReadTracking = readTracking;
        AttachmentGates = attachmentGates;
        MailQuery = mailQuery;
        Contacts = contacts;
        MailActionStore = mailActionStore;
        AiClient = aiClient;
        DataSheetStore = dataSheetStore;
        MailSend = mailSend;
        Mailbox = mailbox;
        Calendar = calendar;
        AttachmentSource = attachmentSource;
        DraftStore = draftStore;
        RecipientResolver = recipientResolver;
        DocumentStore = documentStore;
    }
}
