/*
 * Builds the workflow screen's view data from the host view model, the assistant chat and the
 * stores. Sidebar rows, conversation entries, home totals and recent lists are properties that
 * recompute on every read from the current Host.Workflows, so callers re-read them after a change.
 * Actions take string ids, look them up, and pass the matching objects to Host, Chat or the
 * conversation store. Run once marks Host as running, runs the workflow through the orchestrator,
 * then reports the result and reloads the list.
 */
using Serilog;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.Views.Workflow.SettingsPanels;
using Lanrera.Windows.Views.Workflow.ViewModels;
using Lanrera.Windows.Views.Workflow.Views;
using Lanrera.Windows.WorkflowEngine;
using Lanrera.Windows.WorkflowEngine.Core;
using Lanrera.Windows.WorkflowEngine.Mcp;
using Lanrera.Windows.WorkflowEngine.Models;
using Lanrera.Windows.WorkflowEngine.Store;

namespace Lanrera.Windows.Views.Workflow;

/// <summary>
/// The workflow screen: the workflow list (<see cref="Host"/>), the assistant (<see cref="Chat"/>) and its
/// conversations, the home dashboard, the database and documents tabs, and the "run once" button.
/// </summary>
public sealed class WorkflowContainerViewModel
{
    private readonly WorkflowStore _store;
    private readonly WorkflowDataSheetStore _sheets;
    private readonly WorkflowDocumentStore _documents;
    private readonly WorkflowOrchestrator _orchestrator;
    private readonly McpAgentScreenState _screen;
    /// <summary>
    /// The number of rows each recent list on the home dashboard shows.
    /// </summary>
    private const int RecentLimit = 5;

    public WorkflowViewModel Host { get; }
    public WorkflowAIChatViewModel Chat { get; }
    public WorkflowConversationStore Conversations { get; }

    public WorkflowContainerViewModel(
        WorkflowViewModel host, WorkflowAIChatViewModel chat, WorkflowConversationStore conversations,
        WorkflowStore store, WorkflowDataSheetStore sheets, WorkflowDocumentStore documents, WorkflowOrchestrator orchestrator,
        McpAgentScreenState screen)
    {
        Host = host;
        Chat = chat;
        Conversations = conversations;
        _store = store;
        _sheets = sheets;
        _documents = documents;
        _orchestrator = orchestrator;
        _screen = screen;
        // The agent works on the workflow the sidebar has selected.
        Chat.SelectedWorkflowProvider = () => Host.SelectedWorkflow;
    }

    /// <summary>
    /// Shortcuts to the workflow localizer; the second overload fills format arguments.
    /// </summary>
    private static string L(string key) => WorkflowLocalizer.L(key);
    private static string L(string key, params object[] args) => WorkflowLocalizer.L(key, args);

    // MARK: - Rows

    /// <summary>A line of the home dashboard's recent data sheets or documents.</summary>
    public sealed record RecentEntry(string Label, string LastActionLabel);

    /// <summary>A conversation in the sidebar; Badge and BadgeColor (a brush key) flag a waiting question or a queued turn.</summary>
    public sealed record ConversationEntry(string Id, string Title, string Subtitle, string? Badge, string? BadgeColor, bool IsSelected);

    /// <summary>A workflow in the sidebar.</summary>
    public sealed record WorkflowSidebarRow(
        string Id,
        string Name,
        WorkflowDefinition Definition,
        bool IsSelected,
        bool IsActive,
        string StepCountText,
        bool HasStepCount,
        string? WarningText,
        bool HasWarning,
        string NodeSummaryText,
        string ModeLabel,
        string ToggleLabel,
        string ToggleMenuHeader,
        string RunCountText,
        string SuccessRateText,
        string ApprovalRateText,
        string FailureCountText,
        bool IsAutoMode,
        bool IsBranchMode,
        bool IsApprovalMode);

    /// <summary>The home dashboard's totals.</summary>
    public sealed record HomeStats(int Total, int Active, int TotalRuns, string SuccessRate, int Failures);

    /// <summary>What a "run once" ended with; FailureMessage is null on success.</summary>
    public sealed record RunOnceOutcome(bool Ok, string? FailureMessage);

    // MARK: - Conversations

    public int ActiveConversationCount => Conversations.Conversations.Count(c => !c.IsArchived);

    public IReadOnlyList<ConversationEntry> IndependentConversations
        => Conversations.IndependentConversations().Select(EntryOf).ToList();

    /// <summary>
    /// Only conversations linked to a workflow and not archived.
    /// </summary>
    public IReadOnlyList<ConversationEntry> WorkflowConversations
        => Conversations.Conversations.Where(c => c.WorkflowId != null && !c.IsArchived).Select(EntryOf).ToList();

    public IReadOnlyList<ConversationEntry> ArchivedConversations
        => Conversations.ArchivedConversations().Select(EntryOf).ToList();

    private ConversationEntry EntryOf(WorkflowConversation c)
    {
        // A waiting question wins over a queued turn, so a conversation shows one badge at most.
        var asking = Chat.PendingAskUserConversationIds.Contains(c.Id);
        var queued = !asking && Chat.QueuedConversationIds.Contains(c.Id);
        // The subtitle is the linked workflow's name. When there is no link, or the workflow is
        // gone from the list, it falls back to the time since the last update.
        var workflowName = c.WorkflowId is { } wid ? Host.Workflows.FirstOrDefault(w => w.Id == wid)?.Name : null;
        return new ConversationEntry(
            c.Id,
            c.Title,
            workflowName ?? RowFormat.RelativeAgo(c.UpdatedAt),
            asking ? L("wfc.badge.ask") : queued ? L("wfc.badge.queued") : null,
            asking ? "LanreraSystemOrangeBrush" : queued ? "LanreraSystemBlueBrush" : null,
            c.Id == Chat.CurrentConversationId);
    }

    public void OpenConversation(string id)
    {
        var conv = Conversations.Conversations.FirstOrDefault(c => c.Id == id);
        // An unknown id is logged and ignored.
        if (conv is null) { Log.Warning("[WorkflowContainer] 대화 열기 무시 — 없는 대화 conv={Conv}", id); return; }
        Chat.LoadConversation(conv);
    }

    public void ToggleConversationArchived(string id)
    {
        var conv = Conversations.Conversations.FirstOrDefault(c => c.Id == id);
        // An unknown id is silently ignored.
        if (conv is null) return;
        if (conv.IsArchived) Conversations.UnarchiveConversation(id);
        else Conversations.ArchiveConversation(id);
    }

    public void DeleteConversation(string id)
    {
        // Checked before cleanup and deletion, so a new conversation starts only when the deleted
        // one was on screen.
        var shown = Chat.CurrentConversationId == id;
        Chat.CleanupSession(id);
        Conversations.DeleteConversation(id);
        if (shown) Chat.StartNewConversation();
    }

    // MARK: - Workflows

    public IReadOnlyList<WorkflowSidebarRow> SidebarRows
    {
        get
        {
            // Read once per call and shared by every row.
            var held = Host.HeldForReviewIds();
            var selectedId = Host.SelectedWorkflow?.Id;
            return Host.Workflows.Select(wf =>
            {
                var steps = wf.Nodes.Count;
                var warning = held.TryGetValue(wf.Id, out var reason) ? L("wfc.heldForReview", reason) : null;
                // The first trigger node's name becomes ModeLabel, and it is empty when there is
                // none.
                var trigger = wf.Nodes.FirstOrDefault(n => n.NodeType.Category() == WorkflowNodeCategory.Trigger);
                // One mode: a workflow with an approval step, else one with a two-way step (a filter), else automatic.
                var approval = WorkflowAgentFields.AutomationLevelOf(wf) != WorkflowAutomationLevel.Full;
                // A branch needs a node with more than one output and no approval step, so at most
                // one of the three mode flags is true.
                var branch = !approval && wf.Nodes.Any(n => n.NodeType.OutputCount() > 1);
                // The same success rate text fills both SuccessRateText and ApprovalRateText.
                var rate = Rate(wf.SuccessCount, wf.ExecutionCount);
                return new WorkflowSidebarRow(
                    wf.Id, wf.Name, wf,
                    wf.Id == selectedId,
                    wf.IsEnabled,
                    L("wfc.stepCountFormat", steps),
                    steps > 0,
                    warning,
                    warning != null,
                    string.Join(" → ", InLinkOrder(wf).Select(n => n.Name)),
                    trigger?.Name ?? "",
                    L(wf.IsEnabled ? "wfc.toggle.on" : "wfc.toggle.off"),
                    L(wf.IsEnabled ? "wfc.menu.disable" : "wfc.menu.enable"),
                    wf.ExecutionCount.ToString(),
                    rate,
                    rate,
                    wf.FailureCount.ToString(),
                    !approval && !branch,
                    branch,
                    approval);
            }).ToList();
        }
    }

    /// <summary>The steps as they are linked: from the steps nothing links into, along the links; unlinked steps last.</summary>
    private static IEnumerable<WorkflowNode> InLinkOrder(WorkflowDefinition wf)
    {
        // Starts from the nodes with no incoming link, in list order. The loop appends to order
        // while walking it, so each added node's links are followed in turn.
        var order = wf.Nodes.Where(n => !wf.Connections.Any(c => c.ToNodeId == n.Id)).ToList();
        // Links are followed by output index. For example, A→B on output 0 and A→C on output 1
        // give A, B, C.
        for (var i = 0; i < order.Count; i++)
            foreach (var c in wf.Connections.Where(c => c.FromNodeId == order[i].Id).OrderBy(c => c.FromOutputIndex))
                if (wf.Nodes.FirstOrDefault(n => n.Id == c.ToNodeId) is { } next && !order.Contains(next)) order.Add(next);
        // Nodes never reached, such as a loop with no start node, follow in their list order.
        return order.Concat(wf.Nodes.Except(order));
    }

    /// <summary>Successes of the runs as a whole percentage, "-" before the first run.</summary>
    private static string Rate(int successes, int runs) => runs > 0 ? $"{successes * 100 / runs}%" : "-";

    /// <summary>
    /// Returns null when the id is not in the list; ToggleEnabled and DeleteWorkflow pass that null
    /// on to Host.
    /// </summary>
    private WorkflowDefinition? WorkflowFor(string id) => Host.Workflows.FirstOrDefault(w => w.Id == id);

    /// <summary>Selects the workflow and loads its conversation; true when it has one, so the assistant opens.</summary>
    public bool SelectWorkflow(string id)
    {
        var wf = WorkflowFor(id);
        // An unknown id changes nothing and returns false.
        if (wf is null) { Log.Warning("[WorkflowContainer] 워크플로 선택 무시 — 목록에 없는 id={Id}", id); return false; }
        Host.SelectWorkflow(wf);
        // The return value comes from LoadWorkflowConversation, after the selection has already
        // changed.
        return Chat.LoadWorkflowConversation(wf);
    }

    public void ToggleEnabled(string id) => Host.ToggleWorkflowEnabled(WorkflowFor(id));

    public void DeleteWorkflow(string id) => Host.DeleteWorkflow(WorkflowFor(id));

    public bool NavigateFromAgent(string workflowId) => Host.NavigateFromAgent(workflowId);

    public bool EnsureSelectionForAgentTab() => Host.EnsureSelectionForAgentTab();

    /// <summary>Tells the agent which main tab is showing ("canvas", "database", "documents").</summary>
    public void ReportActiveTab(string tab) => _screen.SetActiveTab(tab);

    // MARK: - Home

    public HomeStats Home
    {
        get
        {
            // One snapshot, so every total is counted from the same list.
            var all = Host.Workflows.ToList();
            var runs = all.Sum(w => w.ExecutionCount);
            var successes = all.Sum(w => w.SuccessCount);
            return new HomeStats(
                all.Count,
                all.Count(w => w.IsEnabled),
                runs,
                Rate(successes, runs),
                all.Sum(w => w.FailureCount));
        }
    }

    /// <summary>
    /// Loads every sheet of every workflow on each read, then keeps the five most recently updated.
    /// </summary>
    public IReadOnlyList<RecentEntry> RecentDataSheets
        => Host.Workflows.SelectMany(w => _sheets.LoadAllSheets(w.Id))
            .OrderByDescending(s => s.UpdatedAt)
            .Take(RecentLimit)
            .Select(s => new RecentEntry(s.Name, RowFormat.RelativeAgo(s.UpdatedAt)))
            .ToList();

    /// <summary>
    /// Documents are ordered by creation time, not by update time.
    /// </summary>
    public IReadOnlyList<RecentEntry> RecentDocuments
        => _documents.AllDocuments()
            .OrderByDescending(d => d.CreatedAt)
            .Take(RecentLimit)
            .Select(d => new RecentEntry(d.Title, RowFormat.RelativeAgo(d.CreatedAt)))
            .ToList();

    // MARK: - Tabs

    /// <summary>The database tab; merging a sheet into another workflow's sheet saves through the store and opens that workflow.</summary>
    public WorkflowDatabaseViewModel BuildDatabaseViewModel()
        => new(Host.SelectedWorkflow?.Id ?? string.Empty, _sheets, Host.SelectedWorkflow, () => Host.Workflows.ToList(),
            new DatabaseMergeHooks(
                _ => Task.FromResult<IReadOnlyList<WorkflowDefinition>>(_store.FetchAll()),
                (wf, _) => Task.FromResult(_store.Update(wf)),
                id => Host.SelectWorkflow(WorkflowFor(id))));

    /// <summary>
    /// An empty id is passed when nothing is selected.
    /// </summary>
    public WorkflowDocumentsViewModel BuildDocumentsViewModel()
        => new(_documents, Host.SelectedWorkflow?.Id ?? string.Empty);

    // MARK: - Run once

    public bool HasRunnableSelection => Host.SelectedWorkflow is { } wf && Host.CanExecute(wf);

    /// <summary>Runs the selected workflow once from its saved version and reports the outcome to the host.</summary>
    public async Task<RunOnceOutcome> RunSelectedOnceAsync()
    {
        // Gives up with a localized message when there is no selection, or when FreshForRun finds
        // nothing.
        if (Host.SelectedWorkflow?.Id is not { } id) return new RunOnceOutcome(false, L("wfc.run.noSelection"));
        var wf = Host.FreshForRun(id);
        if (wf is null) return new RunOnceOutcome(false, L("wfc.run.notFound"));
        Log.Information("[WorkflowContainer] 1회 실행 wf={Id}", id);
        // The finally block clears IsRunning even if the orchestrator throws, and that exception
        // then reaches the caller.
        Host.IsRunning = true;
        WorkflowRunResult result;
        try { result = await _orchestrator.ExecuteOnceAsync(wf, "manual"); }
        finally { Host.IsRunning = false; }
        switch (result)
        {
            case WorkflowRunResult.Success s:
                // The result is reported before the reload, so the refreshed list shows the
                // updated counts.
                Host.ReportRunOnce(id, true, s.Context);
                Host.LoadWorkflows();
                return new RunOnceOutcome(true, null);
            case WorkflowRunResult.Failure f:
                // Only the error's type name is logged, while its message goes back to the caller.
                Log.Warning("[WorkflowContainer] 1회 실행 실패 wf={Id} ({Kind})", id, f.Error.GetType().Name);
                Host.ReportRunOnce(id, false, null);
                Host.LoadWorkflows();
                return new RunOnceOutcome(false, f.Error.Message);
            default:
                // Any other result is neither reported nor reloaded, and it returns failure with
                // no message.
                return new RunOnceOutcome(false, null);
        }
    }
}
