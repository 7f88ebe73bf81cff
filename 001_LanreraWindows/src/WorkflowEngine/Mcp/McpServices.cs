using Lanrera.Windows.Calendar;
using Lanrera.Windows.Core;
using Lanrera.Windows.Imap;
using Lanrera.Windows.Insights;
using Lanrera.Windows.NetworkCanvas;
using Lanrera.Windows.Repositories;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.WorkflowEngine.Core;
using Lanrera.Windows.WorkflowEngine.Executors;
using Lanrera.Windows.WorkflowEngine.Store;

namespace Lanrera.Windows.WorkflowEngine.Mcp;

/// <summary>
/// MCP 도구 → 실제 앱 저장소/서비스 조각 묶음
/// (도구 구현은 묶음이 가진 필드만 쓴다).
/// </summary>
public sealed class McpServices : IMcpServices
{
	public IMcpMailReadService? MailRead { get; init; }

	public IMcpMailCommandService? MailCommand { get; init; }

	public IMcpMailSendService? MailSend { get; init; }

	public IMcpDraftStore? Drafts { get; init; }

	public IMcpContactService? Contacts { get; init; }

	public IMcpCalendarService? Calendar { get; init; }

	public IMcpWorkflowStore? Workflows { get; init; }

	public IMcpDataSheetStore? DataSheets { get; init; }

	public IMcpWorkflowRunner? WorkflowRunner { get; init; }

	public IMcpAiComposer? AiComposer { get; init; }

	public IMcpPathSandbox? PathSandbox { get; init; }

	public IMcpWorkflowValidator? WorkflowValidator { get; init; }

	public IMcpConversationStore? Conversations { get; init; }

	public IMcpAttachmentLoader? Attachments { get; init; }

	public IMcpAttachmentTextExtractor? AttachmentTextExtractor { get; init; }

	public IMcpNavigationBridge? Navigation { get; init; }

	public IMcpWorkflowNotifier? WorkflowNotifier { get; init; }

	public IMcpInsightService? Insights { get; init; }

	public IMcpWorkflowMetadataStore? WorkflowMetadata { get; init; }

	public IMcpWorkflowGraphSupport? GraphSupport { get; init; }

	public IMcpWorkflowArchiveService? WorkflowArchive { get; init; }

	public IMcpAgentGraphState? AgentGraphState { get; init; }

	public IMcpAgentScreenState? AgentScreen { get; init; }

	public IWorkflowDocumentStore? DocumentStore { get; init; }

	/// <summary>
	/// 실앱 조립. 대화 소스가 없으면 대화 저장소를 뺀 채 조합해 대화 도구가 보이지 않는다.
	/// 워크플로 저장소 쓰기는 실제 <see cref="WorkflowPersistenceController"/> 를 탄다.
	/// </summary>
	public static McpServices CreateFull(McpServiceDependencies d)
	{
		// The mail read, command and attachment services share this one data source instance.
		var mailData = new McpMailDataSource(d.Persistence, d.AccountEmails);
		// The same draft store instance is handed to MailRead and exposed as Drafts, so both see
		// the same drafts.
		var drafts = new McpDraftStore(d.Paths, d.ImapDraftStore);

		// Each build makes new service instances; only the injected dependencies are shared
		// between calls.
		return new McpServices
		{
			Workflows = new McpWorkflowStore(d.WorkflowPersistence),
			DataSheets = new McpDataSheetStore(d.DataSheetStore),
			WorkflowRunner = new McpWorkflowRunner(d.Orchestrator),
			AiComposer = new McpAiComposer(d.AiClient),
			PathSandbox = new McpPathSandbox(),
			WorkflowValidator = new McpWorkflowValidator(),
			// 활성/비활성 토글 — 주입된 것이 없으면 워크플로 저장소로 영속하는 기본 구현을 쓴다
			WorkflowMetadata = d.WorkflowMetadata ?? new McpWorkflowMetadataStore(d.WorkflowPersistence),
			GraphSupport = new McpWorkflowGraphSupport(),
			WorkflowArchive = new McpWorkflowArchiveService(
				d.VersionStore, d.TemplateStore, d.ExecutionLog, d.Metrics, d.WorkflowPersistence),

			MailRead = new McpMailReadService(mailData, drafts, d.ContextProvider),
				// 실행 제공자는 넘기지 않는다
			MailCommand = new McpMailCommandService(
				mailData, d.Persistence, d.MailBackends, d.MailEndpoints, d.MailArchive, null, d.EventBus),
			MailSend = new McpMailSendService(d.MailSend),
			Drafts = drafts,
			Contacts = new McpContactService(d.ContactStore, d.AccountEmails),
			Calendar = new McpCalendarService(d.Calendar, d.AccountEmails, d.CalendarEvents),
			Attachments = new McpAttachmentLoader(mailData, d.Attachments, d.MailEndpoints),
			AttachmentTextExtractor = new McpAttachmentTextExtractor(),

			Navigation = new McpNavigationBridge(d.EventBus),
			WorkflowNotifier = new McpWorkflowNotifier(d.EventBus),
			Insights = new McpInsightService(d.InsightCalculator, d.InsightRepository,
				d.Persistence, d.AccountEmails),

			// 대화 소스가 없으면 null — 대화 도구가 서버에 올라가지 않는다
			Conversations = d.ConversationSource == null ? null : new McpConversationStore(d.ConversationSource),

			// 최신 그래프 조각/화면 상태 — 주입되지 않으면 null
			AgentGraphState = d.AgentGraphState,
			AgentScreen = d.AgentScreenState,

			// 실행 엔진·MCP 문서 도구가 이 자리를 함께 쓴다
			DocumentStore = d.DocumentStore
		};
	}
}
