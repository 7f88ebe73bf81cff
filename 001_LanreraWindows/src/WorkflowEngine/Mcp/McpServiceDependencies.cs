/*
 * Holds, as named init-only properties, every dependency that McpServices.CreateFull reads to
 * build the MCP service bundle. Required members must be set in the object initializer; nullable
 * ones may be left out and are then passed on as null, replaced, or cause a service to be left
 * out.
 */
using Lanrera.Windows.Calendar;
using Lanrera.Windows.Core;
using Lanrera.Windows.Imap;
using Lanrera.Windows.Insights;
using Lanrera.Windows.NetworkCanvas;
using Lanrera.Windows.Repositories;
using Lanrera.Windows.WorkflowEngine.Core;
using Lanrera.Windows.WorkflowEngine.Executors;
using Lanrera.Windows.WorkflowEngine.Store;

namespace Lanrera.Windows.WorkflowEngine.Mcp;

/// <summary>
/// <see cref="McpServices.CreateFull"/> 조립에 필요한 선언 묶음 — 이름이 달라 헷갈리기 쉬운 필드가
/// 섞인 탓에 위치 인자 생성자로는 조각을 바꾸는 회귀를 놓칠 여지가 있어 이름 있는 묶음으로 둔다.
/// </summary>
public sealed class McpServiceDependencies
{
	/// <summary>
	/// Shared by the workflow store, the default enable/disable store and the archive service,
	/// which saves rollbacks through it.
	/// </summary>
	public required WorkflowPersistenceController WorkflowPersistence { get; init; }
	public required WorkflowDataSheetStore DataSheetStore { get; init; }
	public required WorkflowOrchestrator Orchestrator { get; init; }
	public required IWorkflowAiClient AiClient { get; init; }
	public required WorkflowVersionStore VersionStore { get; init; }
	public required WorkflowTemplateStore TemplateStore { get; init; }
	/// <summary>
	/// When null, the archive's execution-log query returns an empty list.
	/// </summary>
	public WorkflowExecutionLog? ExecutionLog { get; init; }
	/// <summary>
	/// When null, the metrics snapshot is an empty dictionary.
	/// </summary>
	public WorkflowMetrics? Metrics { get; init; }
	public McpAgentGraphState? AgentGraphState { get; init; }
	public McpAgentScreenState? AgentScreenState { get; init; }

	/// <summary>
	/// Shared by the mail data source, the mail command service and the insights service.
	/// </summary>
	public required PersistenceController Persistence { get; init; }
	public required AppPaths Paths { get; init; }
	public required EventBus EventBus { get; init; }
	public required MailBackendResolver MailBackends { get; init; }
	public required AttachmentManager Attachments { get; init; }

	public required NetworkCanvasStore ContactStore { get; init; }
	public required CalendarRepository Calendar { get; init; }

	public required InsightCalculator InsightCalculator { get; init; }
	public required IInsightRepository InsightRepository { get; init; }

	public required IWorkflowMailSendService MailSend { get; init; }
	public required IWorkflowMailEndpointResolver MailEndpoints { get; init; }
	public MailArchiveService? MailArchive { get; init; }
	public CalendarEventService? CalendarEvents { get; init; }
	/// <summary>
	/// Delegate handed to the mail data source and the contact, calendar and insights services.
	/// </summary>
	public required Func<IReadOnlyList<string>> AccountEmails { get; init; }
	public IWorkflowDraftStore? ImapDraftStore { get; init; }
	/// <summary>
	/// When null, no conversation store is built, so conversation tools are not registered.
	/// </summary>
	public IMcpConversationSource? ConversationSource { get; init; }
	/// <summary>
	/// When null, CreateFull substitutes a store that persists through WorkflowPersistence.
	/// </summary>
	public IMcpWorkflowMetadataStore? WorkflowMetadata { get; init; }
	public IWorkflowDocumentStore? DocumentStore { get; init; }
	public WorkflowAIContextProvider? ContextProvider { get; init; }
}
