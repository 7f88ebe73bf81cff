using Lanrera.Windows.WorkflowEngine.Executors;

namespace Lanrera.Windows.WorkflowEngine.Mcp;

/// <summary>
/// Bundles every domain service the MCP layer needs into one object.
/// </summary>
public interface IMcpServices
{
    /// <summary>Mail reading.</summary>
    IMcpMailReadService MailRead { get; }
    /// <summary>Mail commands.</summary>
    IMcpMailCommandService MailCommand { get; }
    /// <summary>Mail sending.</summary>
    IMcpMailSendService MailSend { get; }
    /// <summary>Drafts.</summary>
    IMcpDraftStore Drafts { get; }
    /// <summary>Contact lookup.</summary>
    IMcpContactService Contacts { get; }
    /// <summary>Calendar events.</summary>
    IMcpCalendarService Calendar { get; }
    /// <summary>Workflow storage.</summary>
    IMcpWorkflowStore Workflows { get; }
    /// <summary>Data sheets.</summary>
    IMcpDataSheetStore DataSheets { get; }
    /// <summary>Workflow runner.</summary>
    IMcpWorkflowRunner WorkflowRunner { get; }
    /// <summary>AI composition.</summary>
    IMcpAiComposer AiComposer { get; }
    /// <summary>Allowed-path enforcement for filesystem tools.</summary>
    IMcpPathSandbox PathSandbox { get; }
    /// <summary>Workflow validation.</summary>
    IMcpWorkflowValidator WorkflowValidator { get; }
    /// <summary>Agent conversations.</summary>
    IMcpConversationStore Conversations { get; }
    /// <summary>Attachment loading.</summary>
    IMcpAttachmentLoader Attachments { get; }
    /// <summary>Text extraction from attachments.</summary>
    IMcpAttachmentTextExtractor AttachmentTextExtractor { get; }
    /// <summary>Navigation in the main window.</summary>
    IMcpNavigationBridge Navigation { get; }
    /// <summary>Workflow notifications.</summary>
    IMcpWorkflowNotifier WorkflowNotifier { get; }
    /// <summary>Insights.</summary>
    IMcpInsightService Insights { get; }
    /// <summary>Workflow metadata.</summary>
    IMcpWorkflowMetadataStore WorkflowMetadata { get; }
    /// <summary>Workflow graph support.</summary>
    IMcpWorkflowGraphSupport GraphSupport { get; }
    /// <summary>Workflow archiving.</summary>
    IMcpWorkflowArchiveService WorkflowArchive { get; }
    /// <summary>Agent graph state.</summary>
    IMcpAgentGraphState AgentGraphState { get; }
    /// <summary>Agent screen state.</summary>
    IMcpAgentScreenState AgentScreen { get; }

    /// <summary>Document store; none by default.</summary>
    IWorkflowDocumentStore? DocumentStore => null;
}
