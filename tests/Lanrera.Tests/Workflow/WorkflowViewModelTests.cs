/*
 * Drives the workflow editor, node settings helpers, agent compose review and data sheet view
 * models against a real store opened in a fresh temp folder for each test. Each graph test starts
 * from a trigger, an alarm and an end with no links, and checks that edits, refusals and undo or
 * redo leave the node and connection lists as expected. The sheet tests that remove columns or
 * rows answer the confirmation by setting the static UserPrompt.Presenter, and Dispose clears it
 * after every test.
 */
using Avalonia.Headless.XUnit;
using Lanrera.Windows.Core;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.Views.EmailControl;
using Lanrera.Windows.Views.Workflow.Model;
using Lanrera.Windows.Views.Workflow.SettingsPanels;
using Lanrera.Windows.Views.Workflow.ViewModels;
using Lanrera.Windows.Views.Workflow.Views;
using Lanrera.Windows.WorkflowEngine.Config;
using Lanrera.Windows.WorkflowEngine.Core;
using Lanrera.Windows.WorkflowEngine.Mcp;
using Lanrera.Windows.WorkflowEngine.Store;
using Xunit;
using static Lanrera.Tests.HeadlessSession;

namespace Lanrera.Tests;

/// <summary>Tests that set the static <see cref="UserPrompt.Presenter"/> run alone, never beside another class.</summary>
[CollectionDefinition("UserPrompt", DisableParallelization = true)]
public class UserPromptCollection { }

[Collection("UserPrompt")]
public class WorkflowViewModelTests : IDisposable
{
    /// <summary>
    /// Clearing the presenter after each test keeps a canned answer from leaking into the next one.
    /// </summary>
    public void Dispose() => UserPrompt.Presenter = null;

    /// <summary>
    /// Opens the account's store under a unique temp root; the factory is returned too, for stores
    /// that need it directly.
    /// </summary>
    private static async Task<(AccountWorkflowDbFactory Factory, WorkflowPersistenceController Persistence)> OpenStoreAsync()
    {
        var root = Path.Combine(Path.GetTempPath(), "lanrera-p8-" + Guid.NewGuid().ToString("N"));
        var factory = new AccountWorkflowDbFactory(new AppPaths(root));
        var persistence = new WorkflowPersistenceController(factory);
        await persistence.OpenAccountAsync("me@example.com");
        return (factory, persistence);
    }

    /// <summary>
    /// All nodes share y = 392 and differ only in x.
    /// </summary>
    private static WorkflowNode Node(WorkflowNodeType type, double x) =>
        WorkflowNodeTypeUI.Create(type, new WorkflowPoint(x, 392));

    /// <summary>An editor over trigger, alarm and end with no connections.</summary>
    private static async Task<(WorkflowEditorViewModel Editor, WorkflowNode Trigger, WorkflowNode Alarm, WorkflowNode End)> EditorAsync()
    {
        var (_, persistence) = await OpenStoreAsync();
        var trigger = Node(WorkflowNodeType.TriggerManual, 392);
        var alarm = Node(WorkflowNodeType.ActionAlarm, 784);
        var end = Node(WorkflowNodeType.EndSimple, 1176);
        var wf = new WorkflowDefinition { Name = "wf", Nodes = [trigger, alarm, end], Connections = [] };
        return (new WorkflowEditorViewModel(wf, new WorkflowStore(persistence)), trigger, alarm, end);
    }

    // ── editor graph edits ──

    [Fact]
    public async Task An_edit_saved_by_the_editor_keeps_the_stored_off_switch_and_run_counts()
    {
        var (_, persistence) = await OpenStoreAsync();
        var store = new WorkflowStore(persistence);
        var wf = new WorkflowDefinition { Name = "wf", Nodes = [Node(WorkflowNodeType.TriggerManual, 392), Node(WorkflowNodeType.EndSimple, 784)] };
        Assert.True(store.Create(wf));
        // The editor takes its copy before the switch and the run below change the stored
        // workflow.
        var editor = new WorkflowEditorViewModel(store.Fetch(wf.Id)!, store);
        // While the editor is open, the switch turns the workflow off and a run is counted.
        Assert.Equal(WorkflowActivationOutcome.Changed, WorkflowActivation.SetEnabled(store.Fetch(wf.Id)!, false, store.Update, "sidebar").Outcome);
        // Counts one successful run directly in persistence, behind the editor's back.
        await persistence.UpdateStatsAsync(wf.Id, success: true);

        editor.AddNode(WorkflowNodeType.ActionFilter, new WorkflowPoint(392, 1600));
        // Saving must merge: the nodes come from the editor, but the enabled flag and counts stay
        // as stored, giving disabled, one run, one success and three nodes.
        Assert.True(editor.Save());
        var stored = store.Fetch(wf.Id)!;
        Assert.Equal((false, 1, 1, 3), (stored.IsEnabled, stored.ExecutionCount, stored.SuccessCount, stored.Nodes.Count));
    }

    [Fact]
    public async Task Editor_adds_a_node_undo_removes_it_and_a_second_end_is_refused()
    {
        var (editor, _, _, _) = await EditorAsync();

        editor.AddNode(WorkflowNodeType.ActionFilter, new WorkflowPoint(392, 1600));
        var added = Assert.Single(editor.Nodes, n => n.NodeType == WorkflowNodeType.ActionFilter);
        // The three starting nodes plus the filter.
        Assert.Equal(4, editor.Nodes.Count);

        editor.Undo();
        Assert.DoesNotContain(editor.Nodes, n => n.Id == added.Id);
        editor.Redo();
        Assert.Contains(editor.Nodes, n => n.Id == added.Id);

        // The graph already has an end, so a second end node is not added.
        editor.AddNode(WorkflowNodeType.EndDrafting, new WorkflowPoint(1600, 1600));
        Assert.DoesNotContain(editor.Nodes, n => n.NodeType == WorkflowNodeType.EndDrafting);
    }

    [Fact]
    public async Task Editor_connects_two_nodes_once_and_undo_removes_the_link()
    {
        var (editor, trigger, alarm, _) = await EditorAsync();

        editor.AddConnection(trigger.Id, alarm.Id);
        // The repeated call must not add a duplicate link.
        editor.AddConnection(trigger.Id, alarm.Id);
        Assert.Single(editor.Connections, c => c.FromNodeId == trigger.Id && c.ToNodeId == alarm.Id);

        // A link to an unknown node id is ignored.
        editor.AddConnection(trigger.Id, "missing-node");
        Assert.DoesNotContain(editor.Connections, c => c.ToNodeId == "missing-node");

        // One undo removes the single link, so neither refused attempt left an undo step of its
        // own.
        editor.Undo();
        Assert.DoesNotContain(editor.Connections, c => c.FromNodeId == trigger.Id && c.ToNodeId == alarm.Id);
    }

    [Fact]
    public async Task Editor_removes_a_node_with_its_links_keeps_trigger_and_end_and_undo_restores_both()
    {
        var (editor, trigger, alarm, end) = await EditorAsync();
        editor.AddConnection(trigger.Id, alarm.Id);
        editor.AddConnection(alarm.Id, end.Id);

        // Deleting the trigger or the end is refused, so the count stays at three.
        editor.DeleteNode(trigger.Id);
        editor.DeleteNode(end.Id);
        Assert.Equal(3, editor.Nodes.Count);

        editor.DeleteNode(alarm.Id);
        Assert.DoesNotContain(editor.Nodes, n => n.Id == alarm.Id);
        Assert.DoesNotContain(editor.Connections, c => c.FromNodeId == alarm.Id || c.ToNodeId == alarm.Id);

        // Undo restores the node together with both of its links.
        editor.Undo();
        Assert.Contains(editor.Nodes, n => n.Id == alarm.Id);
        Assert.Equal(2, editor.Connections.Count(c => c.FromNodeId == alarm.Id || c.ToNodeId == alarm.Id));
    }

    [Fact]
    public async Task A_header_row_edited_after_an_earlier_row_is_deleted_changes_that_header()
    {
        var (editor, _, _, _) = await EditorAsync();
        editor.AddNode(WorkflowNodeType.ActionAPIRequest, new WorkflowPoint(392, 1600));
        var api = Assert.Single(editor.Nodes, n => n.NodeType == WorkflowNodeType.ActionAPIRequest);
        api.Config.ApiHeaders = [new ApiHeader { Key = "Accept" }, new ApiHeader { Key = "X-Team" }];
        // Rebuild regenerates the rows, so after a delete the test's list is refreshed the way the
        // panel would redraw.
        var panel = new NodeEditContext(api, editor);
        var rows = NodeSettingsAssist.ApiHeaderRows(panel);
        panel.Rebuild = () => rows = NodeSettingsAssist.ApiHeaderRows(panel);

        // Deleting the first row shifts the rest; editing the X-Team row afterwards must change
        // X-Team, not whatever now sits at its old index.
        rows[0].Delete();
        rows.Single(r => r.Key == "X-Team").SetValue("sales");

        var header = Assert.Single(panel.Node.Config.ApiHeaders!);
        Assert.Equal(("X-Team", "sales"), (header.Key, header.Value));
    }

    // ── agent compose review ──

    [AvaloniaFact]
    public async Task An_agent_send_the_compose_review_refuses_reports_its_reason_to_the_agent()
    {
        // Opens an agent compose draft that has no To recipient.
        var state = new McpAgentScreenState();
        state.OpenCompose(new McpAgentComposeDraft { AccountEmail = "me@example.com", Subject = "Plan", HtmlBody = "<p>Hi</p>" });
        var review = new AgentComposeReviewViewModel(state, Service<EmailSenderViewModel>());
        // Attach lets the review answer send requests; it is detached before the asserts.
        review.Attach();

        // A Cc alone passes the agent's recipient check but not the screen's.
        var outcome = await state.RequestComposeSendAsync(null, ["carl@example.com"], null);
        review.Detach();

        Assert.Equal(McpComposeSendOutcome.ScreenRejected, outcome);
        // The failure reason the agent reads names the missing To recipient.
        Assert.Contains("'To' recipient", state.ComposeSendFailure);
    }

    // ── data sheet view model: columns and rows ──

    private static async Task<(WorkflowDatabaseViewModel Vm, DataSheetColumn Name)> SheetAsync()
    {
        var (factory, persistence) = await OpenStoreAsync();
        var store = new WorkflowDataSheetStore(factory, persistence);
        var name = new DataSheetColumn { Name = "Name" };
        // One sheet with a single Name column, for workflow wf-1.
        store.CreateSheet("wf-1", "People", [name]);
        var vm = new WorkflowDatabaseViewModel("wf-1", store, null);
        vm.Reload();
        return (vm, name);
    }

    /// <summary>
    /// Makes every confirmation prompt return the given choice; in the tests below 1 declines and 0
    /// confirms.
    /// </summary>
    private static void Answer(int choice) => UserPrompt.Presenter = (_, _, _, _) => choice;

    [Fact]
    public async Task Sheet_columns_add_rename_refuse_blank_or_taken_names_and_remove_only_when_confirmed()
    {
        var (vm, name) = await SheetAsync();

        vm.AddColumn();
        Assert.Equal(2, vm.Columns.Count);
        var added = vm.Columns[1];

        // Names are trimmed; a blank name and a name another column already uses are both ignored,
        // so the column keeps 'Mail'.
        vm.RenameColumn(added.Id, "  Mail  ");
        Assert.Equal("Mail", vm.Columns.Single(c => c.Id == added.Id).Name);
        vm.RenameColumn(added.Id, "   ");
        vm.RenameColumn(added.Id, "Name");
        Assert.Equal("Mail", vm.Columns.Single(c => c.Id == added.Id).Name);

        // Declined, so the column stays.
        Answer(1);
        vm.RemoveColumn(added.Id);
        Assert.Equal(2, vm.Columns.Count);
        Answer(0);
        vm.RemoveColumn(added.Id);
        Assert.Equal(name.Id, Assert.Single(vm.Columns).Id);
    }

    [Fact]
    public async Task Sheet_rows_add_keep_edited_cells_and_delete_only_when_confirmed()
    {
        var (vm, name) = await SheetAsync();

        vm.AddRow();
        var row = Assert.Single(vm.Rows);
        // Reload rereads the store, which shows the edit was saved and not just held in memory.
        vm.UpdateCell(row.Id, name.Id, "Ann");
        vm.Reload();
        Assert.Equal("Ann", Assert.Single(vm.Rows).Cells.Single(c => c.ColumnId == name.Id).Value);

        // Declined first, then confirmed.
        Answer(1);
        vm.DeleteRow(row.Id);
        Assert.Single(vm.Rows);
        Answer(0);
        vm.DeleteRow(row.Id);
        Assert.Empty(vm.Rows);
    }
}
