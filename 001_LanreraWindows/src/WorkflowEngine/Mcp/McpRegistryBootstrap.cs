/*
 * Assembles the agent's tool registry in one pass: it creates an empty registry and a single
 * McpResolve bound to the same services, then constructs and registers each tool instance in turn
 * before returning the filled registry. Most tools are built from the services alone. Tools that
 * address workflows or sheets by reference also receive the shared resolver, the forward tool
 * receives the optional share manager, and the metrics tool receives the usage counters plus the
 * registry being filled. A few conversational tools are built with no arguments.
 */
using Lanrera.Windows.AiProposal.Services;
using Lanrera.Windows.WorkflowEngine.Mcp;
using Lanrera.Windows.WorkflowEngine.Mcp.Tools;

namespace Lanrera.Windows.WorkflowEngine.Mcp;

/// <summary>
/// Builds the tool registry used by the agent loop. Only tools registered in this bootstrap are
/// advertised to the agent and dispatchable from an AI prompt, so every tool class must get exactly
/// one registration line here.
/// </summary>
public static class McpRegistryBootstrap
{
    /// <summary>
    /// The share manager defaults to null and reaches only ForwardEmailTool, and usage reaches only
    /// MCPGetMetricsTool. Registration never depends on either value, so callers that omit share
    /// still get the same tool list.
    /// </summary>
    public static McpToolRegistry BuildRegistry(
        IMcpServices services,
        McpToolUsageMetrics usage,
        ShareManager? share = null)
    {
        // The registry has to exist before any registration because MCPGetMetricsTool is handed
        // this same instance, and tools registered after that line are added to the object it
        // already holds.
        var registry = new McpToolRegistry();

        // One shared reference-resolution helper for every mutation/read tool that takes a
        // workflow id or a sheet id.
        McpResolve resolve = new McpResolve(services);

        // Mailbox awareness — 'get_mail_overview' feeds the agent inbox/sent/attachment counts.
        registry.Register(new GetMailOverviewTool(services));
        registry.Register(new GetMailDetailsTool(services));
        registry.Register(new GetEmailByIdTool(services));
        registry.Register(new SearchEmailsTool(services));
        registry.Register(new GetThreadHistoryTool(services));
        registry.Register(new GetSenderHistoryTool(services));
        registry.Register(new GetRecentSentTool(services));
        registry.Register(new GetSenderStatisticsTool(services));
        registry.Register(new DraftEmailTool(services));
        registry.Register(new SendEmailTool(services));
        registry.Register(new SendReplyTool(services));
        registry.Register(new ForwardEmailTool(services, share));
        registry.Register(new ArchiveEmailsTool(services));
        registry.Register(new MarkAsReadTool(services));
        registry.Register(new FlagEmailTool(services));
        registry.Register(new DeleteEmailsTool(services));
        registry.Register(new SearchContactsTool(services));
        registry.Register(new GetContactDetailsTool(services));
        registry.Register(new GetOrganizationsTool(services));
        registry.Register(new CreateOrganizationTool(services));
        registry.Register(new AddOrganizationMembersTool(services));
        registry.Register(new CreateCalendarEventTool(services));
        registry.Register(new GetCalendarAvailabilityTool(services));
        registry.Register(new SuggestMeetingTimesTool(services));
        registry.Register(new RequestCalendarAccessTool(services));
        registry.Register(new SummarizeEmailsTool(services));
        registry.Register(new ExtractActionItemsTool(services));
        registry.Register(new AnalyzeSenderRelationshipTool(services));
        registry.Register(new GetLatestInsightTool(services));
        registry.Register(new ListWorkflowsTool(services));
        // Tools given resolve can map a workflow id or name through McpResolve.WorkflowAsync. It
        // returns null both when nothing matches and when the services expose no workflow store.
        // WorkflowNotFoundAsync then builds a failure that lists up to 20 workflows, most recently
        // updated first.
        registry.Register(new ModifyWorkflowTool(services, resolve));
        registry.Register(new ToggleWorkflowTool(services, resolve));
        registry.Register(new ExecuteWorkflowTool(services));
        registry.Register(new CreateWorkflowSkeletonTool(services, resolve));
        registry.Register(new AddWorkflowNodeConfigTool(services, resolve));
        // Near-miss suggestions in that error come from a prefix test and a bounded edit-distance
        // test. For example, a 36-character id copied with its last character dropped is a
        // 35-character prefix of the real id, which gives a distance of 1, so that record is named
        // unless another record also scores 1.
        registry.Register(new FinalizeWorkflowTool(services, resolve));
        // AskUserTool is constructed without the services, the resolver or any other argument
        // passed to this method.
        registry.Register(new AskUserTool());
        registry.Register(new ReExecuteWorkflowTool(services));
        registry.Register(new GetExecutionStatusTool(services));
        registry.Register(new SuggestWorkflowChangeTool(services));
        // Data Sheet + Web MCP tools
        registry.Register(new MCPCreateDataSheetTool(services, resolve));
        // Sheet tools pair the resolver with an already resolved workflow id.
        // McpResolve.SheetAsync looks the sheet up within that workflow only, and its not-found
        // listing sorts that workflow's sheets by name, ignoring case, and shows column and row
        // counts for each.
        registry.Register(new MCPGetDataSheetTool(services, resolve));
        registry.Register(new MCPAddSheetRowTool(services, resolve));
        registry.Register(new MCPUpdateSheetRowTool(services, resolve));
        // Ties suppress the suggestion. With sheets named "Leads Q1" and "Leads Q2", a request for
        // "Leads Q3" is one edit from both names, so the second equal score marks a tie and the
        // error names no candidate.
        registry.Register(new MCPQuerySheetTool(services, resolve));
        registry.Register(new MCPCrawlWebPageTool(services));
        registry.Register(new MCPCrawlMultipleURLsTool(services));
        registry.Register(new MCPWebSearchTool(services));
        registry.Register(new MCPDownloadFileTool(services));
        registry.Register(new MCPCrawlToSheetTool(services, resolve));
        // File System operations
        registry.Register(new MCPListDirectoryTool(services));
        registry.Register(new MCPReadFileTool(services));
        registry.Register(new MCPWriteFileTool(services));
        registry.Register(new MCPFindFilesTool(services));
        // Automation settings, task management, document generation, attachments, search
        registry.Register(new MCPGetAutomationSettingsTool(services));
        registry.Register(new MCPSetMonitoredAccountsTool(services, resolve));
        registry.Register(new MCPSetTriggerConfigTool(services, resolve));
        registry.Register(new MCPSetDraftingPreferencesTool(services, resolve));
        registry.Register(new MCPSetScheduleTool(services, resolve));
        registry.Register(new MCPSetWaitConditionTool(services, resolve));
        registry.Register(new MCPManageTaskTool(services, resolve));
        registry.Register(new MCPCreateDocumentTool(services));
        registry.Register(new MCPListDocumentsTool(services));
        registry.Register(new MCPGetDocumentTool(services));
        registry.Register(new MCPDeleteDocumentTool(services));
        registry.Register(new MCPListAttachmentsTool(services));
        registry.Register(new MCPSaveAttachmentTool(services));
        registry.Register(new MCPExtractAttachmentTextTool(services));
        registry.Register(new MCPSearchAttachmentsTool(services));
        registry.Register(new MCPSearchConversationsTool(services));
        // Workflow administration (CRUD, clone, rename, detail, logs).
        registry.Register(new MCPDeleteWorkflowTool(services, resolve));
        registry.Register(new MCPCloneWorkflowTool(services, resolve));
        registry.Register(new MCPRenameWorkflowTool(services, resolve));
        registry.Register(new MCPGetWorkflowDetailTool(services));
        registry.Register(new MCPGetExecutionLogsTool(services, resolve));
        registry.Register(new MCPGetEmailAccountsTool(services));
        // A short reference against a UUID skips the matrix work entirely. An 8-character
        // reference differs in length from a 36-character id by 28, which is above the limit of 4,
        // so the id scores no match and only the name can qualify.
        registry.Register(new MCPImportCSVTool(services, resolve));
        registry.Register(new MCPExportCSVTool(services, resolve));
        registry.Register(new MCPUnifiedSearchTool(services));
        registry.Register(new MCPValidateWorkflowTool(services));
        // The metrics tool receives the usage counters and a reference to this registry while
        // registration is still in progress.
        registry.Register(new MCPGetMetricsTool(services, usage, registry));
        registry.Register(new MCPExportWorkflowTool(services, resolve));
        registry.Register(new MCPImportWorkflowTool(services, resolve));
        registry.Register(new MCPListTemplatesTool(services));
        registry.Register(new MCPListVersionsTool(services, resolve));
        registry.Register(new MCPRollbackWorkflowTool(services, resolve));
        // Ask panel — single-turn UI helpers.
        registry.Register(new MCPQuickReplyTool(services));
        registry.Register(new MCPSummarizeWorkflowTool(services));
        // Mail UI control tools.
        registry.Register(new McpOpenWorkflowTool(services));
        registry.Register(new McpSwitchTabTool(services));
        registry.Register(new McpGetCurrentViewTool(services));
        registry.Register(new McpOpenComposeTool(services));
        registry.Register(new McpOpenMailFinderTool(services));
        registry.Register(new McpGetFocusedEmailTool(services));
        registry.Register(new McpSendComposedEmailTool(services));
        // Ask panel — multi-resource read surface.
        registry.Register(new MCPListResourcesTool());
        // MCPListResourcesTool takes no arguments, while the matching read tool receives both the
        // services and the resolver.
        registry.Register(new MCPReadResourceTool(services, resolve));
        registry.Register(new MCPSuggestRecipientsTool(services));
        registry.Register(new MCPEditEmailTool(services));
        registry.Register(new MCPDeleteSheetRowTool(services, resolve));
        registry.Register(new MCPDeleteSheetTool(services, resolve));
        registry.Register(new MCPListDataSheetsTool(services, resolve));
        registry.Register(new MCPAddSheetColumnTool(services, resolve));
        registry.Register(new MCPBulkAddSheetRowsTool(services, resolve));
        registry.Register(new MCPFindSheetReferencesTool(services, resolve));
        registry.Register(new MCPMergeDataSheetsTool(services, resolve));
        // Column-level merge + column management.
        registry.Register(new MCPAnalyzeSheetColumnsTool(services, resolve));
        registry.Register(new MCPMergeSheetColumnsTool(services, resolve));
        registry.Register(new MCPRemoveSheetColumnTool(services, resolve));
        registry.Register(new MCPRenameSheetColumnTool(services, resolve));
        registry.Register(new MCPChangeSheetColumnTypeTool(services, resolve));

        // AI Insights MCP tools.
        registry.Register(new CreateInsightTool(services));
        registry.Register(new RenderInsightHTMLTool(services));
        registry.Register(new GetInsightSummaryTool(services));
        registry.Register(new GetInsightByAccountTool(services));
        registry.Register(new GetInsightByInboxTool(services));
        registry.Register(new GetInsightByHourTool(services));

        // Graph-mutation surface (mutate the canvas plan without a full finalize cycle).
        registry.Register(new AddWorkflowNodeTool(services, resolve));
        // Every graph-mutation tool in this group except ListWorkflowEdgesTool is given the
        // resolver; the edge listing is built from the services alone.
        registry.Register(new ConnectWorkflowNodesTool(services, resolve));
        registry.Register(new DisconnectWorkflowNodesTool(services, resolve));
        registry.Register(new ListWorkflowEdgesTool(services));
        registry.Register(new RemoveWorkflowNodeTool(services, resolve));
        registry.Register(new AttachTriggerToNodeTool(services, resolve));
        registry.Register(new InsertWorkflowNodeBetweenTool(services, resolve));
        registry.Register(new ConfigureDataSheetFileTool(services, resolve));
        // Conversational tools.
        registry.Register(new MCPNotifyUserTool());
        registry.Register(new MCPSummarizePriorNodeStateTool());
        // Tools named by the system prompt; a system prompt that names a tool must register that tool.
        registry.Register(new MCPRunMailSummaryTool());
        // MCPRunMailSummaryTool and MCPGetMailSummaryTool take no constructor arguments, unlike
        // the two workflow checks after them, which receive the services.
        registry.Register(new MCPGetMailSummaryTool());
        registry.Register(new MCPAssertTerminalReachableTool(services));
        registry.Register(new MCPDiagnoseWorkflowTool(services));


        // The returned registry holds exactly the instances registered above. Nothing is added
        // conditionally, so every call yields the same tool set and differs only in which
        // services, usage counters and share manager those tools hold.
        return registry;
    }
}
