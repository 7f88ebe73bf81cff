/*
 * Runs workflow features end to end against the app's own services, resolved through the
 * statically imported Service<T> helper inside a headless Avalonia session, and against a mail
 * server listening on localhost. Most tests first link the Ann account. They then build a
 * WorkflowDefinition of chained nodes, save it in WorkflowStore and reload the host's list. From
 * there they drive it by mail sent over SMTP as Ben, by RunSelectedOnceAsync, by stats updates or
 * by the chat tool registry. Results are read back from the stores, the approval manager or IMAP
 * searches, and EventuallyAsync and Until poll for outcomes that arrive asynchronously. Random
 * subject suffixes keep each search to the current run's mail.
 */
using Avalonia.Headless.XUnit;
using Lanrera.Windows.Views.Workflow;
using Lanrera.Windows.WorkflowEngine.Config;
using Lanrera.Windows.WorkflowEngine.Core;
using Lanrera.Windows.WorkflowEngine.Store;
using Lanrera.Windows.WorkflowEngine;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Smtp;
using MimeKit;
using Xunit;
using static Lanrera.Tests.HeadlessSession;

namespace Lanrera.Tests;

/// <summary>
/// Workflow jobs through the app's own host (its workflow list, store, trigger dispatcher and engine) on the
/// mail server on this machine (stubs/mail/start): ann@lanrera.test's mailbox is linked, ben@lanrera.test sends.
/// </summary>
[Collection("MailServer")]
public class WorkflowJobsTests
{
    /// <summary>
    /// Credentials the local mail server accepts for the linked mailbox; the tests also use them to
    /// open that mailbox directly over IMAP and inspect its folders apart from the app.
    /// </summary>
    private const string Ann = "ann@lanrera.test", AnnPassword = "ann-lanrera";
    /// <summary>
    /// The sending account: mail from this address is what the email-address trigger below watches
    /// for, and the edited-draft test logs in as it to find the sent reply.
    /// </summary>
    private const string Ben = "ben@lanrera.test", BenPassword = "ben-lanrera";

    /// <summary>
    /// Linking is shared with MailServerTests, and the class sits in the same xUnit collection, so
    /// these tests run one at a time rather than in parallel with that class's tests against the
    /// one server.
    /// </summary>
    private static Task LinkAnnAsync() => MailServerTests.LinkAnnAsync();

    /// <summary>
    /// The probe returns null while the outcome is not there yet, hence the class constraint; the
    /// first non-null result is handed back, and the optional nudge is whatever the shared helper
    /// runs between probes.
    /// </summary>
    private static Task<T> EventuallyAsync<T>(Func<Task<T?>> probe, Func<Task>? nudge = null) where T : class => MailServerTests.EventuallyAsync(probe, nudge);

    /// <summary>A workflow of the given nodes in a chain, saved (a new workflow is on) and listed on the workflow screen.</summary>
    private static WorkflowDefinition SaveListed(string name, params WorkflowNode[] nodes)
    {
        // The host is the one behind the workflow screen, so assertions on its list see what the
        // sidebar sees.
        var host = Service<WorkflowContainerViewModel>().Host;
        var wf = new WorkflowDefinition { Name = name, Nodes = nodes.ToList() };
        // Links each node to the next, so N nodes give N-1 connections: three nodes yield
        // trigger→action and action→end, and one node yields none.
        for (var i = 0; i + 1 < nodes.Length; i++)
            wf.Connections.Add(new WorkflowConnection { FromNodeId = nodes[i].Id, ToNodeId = nodes[i + 1].Id });
        // Create returns false when the store refuses the write, which fails the test here rather
        // than later in a confusing lookup.
        Assert.True(Service<WorkflowStore>().Create(wf));
        // Reloading is needed before the lookup below; Single throws if the new id is missing or
        // listed twice.
        host.LoadWorkflows();
        // A freshly created workflow is expected to be enabled, which the mail-trigger test relies
        // on before it switches one off.
        Assert.True(host.Workflows.Single(w => w.Id == wf.Id).IsEnabled);
        return wf;
    }

    /// <summary>
    /// The node type goes to the constructor and the config is set by initializer, so callers can
    /// keep a reference and change Config after saving.
    /// </summary>
    private static WorkflowNode Node(WorkflowNodeType type, WorkflowNodeConfig config) => new(type) { Config = config };

    private static async Task SendFromBenAsync(string subject)
    {
        using var smtp = new SmtpClient();
        // Submission port with STARTTLS, authenticated as the sender, so the server delivers to
        // the linked mailbox like ordinary mail.
        await smtp.ConnectAsync("localhost", 587, MailKit.Security.SecureSocketOptions.StartTls);
        await smtp.AuthenticateAsync(Ben, BenPassword);
        var mail = new MimeMessage { Subject = subject, Body = new TextPart("plain") { Text = "please file this" } };
        mail.From.Add(MailboxAddress.Parse(Ben));
        mail.To.Add(MailboxAddress.Parse(Ann));
        await smtp.SendAsync(mail);
        // Passing true sends QUIT before the connection closes.
        await smtp.DisconnectAsync(true);
    }

    /// <summary>The UIDs of ann's mail with this subject in a folder on the server.</summary>
    private static async Task<IList<UniqueId>> FindAsync(IMailFolder folder, string subject)
    {
        // Opened read-only so the search leaves flags such as Seen untouched, and closed
        // afterwards so the next call can open another folder on the same client.
        await folder.OpenAsync(FolderAccess.ReadOnly);
        // A server-side subject search; because every subject carries a random suffix, a hit
        // belongs only to this run.
        var found = await folder.SearchAsync(MailKit.Search.SearchQuery.SubjectContains(subject));
        await folder.CloseAsync();
        return found;
    }

    [AvaloniaFact]
    public async Task Mail_from_ben_starts_the_workflow_and_its_classify_node_moves_it_to_the_trash_until_it_is_switched_off()
    {
        await LinkAnnAsync();
        // Chain: a trigger on mail from Ben, a classify step whose only action moves the mail to
        // trash, then an end node.
        var wf = SaveListed("Bin ben's mail",
            Node(WorkflowNodeType.TriggerEmailAddress, new WorkflowNodeConfig { TargetEmails = [Ben] }),
            Node(WorkflowNodeType.ActionMailClassify, new WorkflowNodeConfig
                { MailEditActions = [new MailEditAction { Type = MailEditActionType.MoveToTrash }] }),
            Node(WorkflowNodeType.EndSimple, new WorkflowNodeConfig()));
        var host = Service<WorkflowContainerViewModel>().Host;
        using var imap = new ImapClient();
        // A separate IMAP session as Ann, independent of the app, to check where the server
        // actually filed the mail.
        await imap.ConnectAsync("localhost", 993, MailKit.Security.SecureSocketOptions.SslOnConnect);
        await imap.AuthenticateAsync(Ann, AnnPassword);
        var trash = imap.GetFolder(SpecialFolder.Trash);
        try
        {
            // The "N" format gives 32 hex digits without dashes, and only the first 8 are kept as
            // the suffix.
            var first = "Workflow trash " + Guid.NewGuid().ToString("N")[..8];
            await SendFromBenAsync(first);
            // The header's "fetch all" is pressed every ten seconds while the mail is not there (a sync still running turns it away).
            await EventuallyAsync(async () => (await FindAsync(trash, first)) is { Count: > 0 } found ? found : null,
                MailServerTests.FetchAllAsync);
            // Once the mail is in trash, the inbox must hold no copy, so the move is checked
            // rather than a copy.
            Assert.Empty(await FindAsync(imap.Inbox, first));

            // Switched off, the next mail from ben reaches the app's store and stays in the inbox.
            host.ToggleWorkflowEnabled(host.Workflows.Single(w => w.Id == wf.Id));
            var second = "Workflow off " + Guid.NewGuid().ToString("N")[..8];
            await SendFromBenAsync(second);
            var emails = Service<Lanrera.Windows.Repositories.IEmailRepository>();
            // Waits until the app's own repository holds the second mail, which shows that sync
            // has processed it while the workflow was off.
            await EventuallyAsync(async () => (await emails.GetEmailsAsync(Ann, "inbox")).FirstOrDefault(e => e.Subject?.Contains(second) == true),
                MailServerTests.FetchAllAsync);
            // Two more seconds give an enabled workflow time to act on the mail, so the inbox
            // check below is not made too early.
            await Task.Delay(2000);
            // Exactly one copy in the inbox: the disabled workflow left it where it arrived.
            Assert.Single(await FindAsync(imap.Inbox, second));
        }
        finally
        {
            // Removing the workflow keeps its mail trigger from acting on mail in later tests.
            Service<WorkflowStore>().Delete(wf.Id);
        }
    }

    [AvaloniaFact]
    public async Task The_sidebar_switch_keeps_the_run_counts()
    {
        await LinkAnnAsync();
        // A manual trigger straight into an end node; no run happens, only recorded stats.
        var wf = SaveListed("Counted", Node(WorkflowNodeType.TriggerManual, new WorkflowNodeConfig()),
            Node(WorkflowNodeType.EndSimple, new WorkflowNodeConfig()));
        var host = Service<WorkflowContainerViewModel>().Host;
        var persistence = Service<WorkflowPersistenceController>();
        try
        {
            // The sidebar's copy is taken before the runs, as when the switch is pressed on a list loaded earlier.
            var listed = host.Workflows.Single(w => w.Id == wf.Id);
            // One success and one failure should leave ExecutionCount 2, SuccessCount 1 and
            // FailureCount 1.
            await persistence.UpdateStatsAsync(wf.Id, success: true);
            await persistence.UpdateStatsAsync(wf.Id, success: false);
            // Waits until the stats are reflected in the host's list, while `listed` still holds
            // the copy taken before the runs.
            await Until(() => host.Workflows.Single(w => w.Id == wf.Id).ExecutionCount == 2);

            // Toggling with the earlier copy must not write its zero counts back over the stored
            // ones, which the assertion below checks.
            host.ToggleWorkflowEnabled(listed);
            var stored = Service<WorkflowStore>().Fetch(wf.Id)!;
            // Compared as one tuple so a failure shows all four stored values at once.
            Assert.Equal((false, 2, 1, 1), (stored.IsEnabled, stored.ExecutionCount, stored.SuccessCount, stored.FailureCount));
        }
        finally
        {
            Service<WorkflowStore>().Delete(wf.Id);
        }
    }

    [AvaloniaFact]
    public async Task A_sidebar_row_shows_its_runs_rate_failures_and_mode_after_runs_and_its_steps_in_link_order()
    {
        await LinkAnnAsync();
        var (trigger, approval, end) = (Node(WorkflowNodeType.TriggerManual, new WorkflowNodeConfig()),
            Node(WorkflowNodeType.ActionHumanApproval, new WorkflowNodeConfig { ApprovalMode = HumanApprovalMode.AiProposal }),
            Node(WorkflowNodeType.EndSimple, new WorkflowNodeConfig()));
        // The approval step was added last, after the End it links to.
        var wf = new WorkflowDefinition { Name = "Figures", Nodes = [trigger, end, approval], Connections =
            [new() { FromNodeId = trigger.Id, ToNodeId = approval.Id }, new() { FromNodeId = approval.Id, ToNodeId = end.Id }] };
        // Retries Create until the store accepts the write, as noted in the draft-review test
        // below.
        await EventuallyAsync(() => Task.FromResult(Service<WorkflowStore>().Create(wf) ? wf : null));
        var container = Service<WorkflowContainerViewModel>();
        container.Host.LoadWorkflows();
        try
        {
            // Two successes and one failure: 2 of 3 is 66.7%, which the row is expected to show as
            // "66%", with "3" runs and "1" failure.
            foreach (var success in new[] { true, true, false })
                await Service<WorkflowPersistenceController>().UpdateStatsAsync(wf.Id, success);
            // Waits for the sidebar row to pick up all three updates before reading its figures.
            await Until(() => container.SidebarRows.Single(r => r.Id == wf.Id).RunCountText == "3");

            var row = container.SidebarRows.Single(r => r.Id == wf.Id);
            Assert.Equal(("3", "66%", "1"), (row.RunCountText, row.ApprovalRateText, row.FailureCountText));
            // With an approval node in the chain, only the approval-mode flag is expected set.
            Assert.Equal((false, false, true), (row.IsAutoMode, row.IsBranchMode, row.IsApprovalMode));
            // Node names joined with arrows in the order the connections walk them.
            Assert.Equal($"{trigger.Name} → {approval.Name} → {end.Name}", row.NodeSummaryText);
        }
        finally
        {
            Service<WorkflowStore>().Delete(wf.Id);
        }
    }

    [AvaloniaFact]
    public async Task Run_once_adds_a_row_to_the_workflow_data_sheet()
    {
        await LinkAnnAsync();
        var sheets = Service<WorkflowDataSheetStore>();
        var container = Service<WorkflowContainerViewModel>();
        // Each column gets its own Id; row data and cells are keyed by that Id, not by the column
        // name.
        var who = new DataSheetColumn { Name = "Who" };
        var note = new DataSheetColumn { Name = "Note" };
        var sheetNode = Node(WorkflowNodeType.ActionDataSheet, new WorkflowNodeConfig
        {
            DataSheetNodeRole = DataSheetNodeRole.Standard, DataSheetMode = DataSheetMode.Write, DataSheetWriteMode = DataSheetWriteMode.AddRow,
            DataSheetRowData = new() { [who.Id] = "Ann", [note.Id] = "logged by the run" },
        });
        // The workflow is saved first because CreateSheet needs its id; the sheet id is filled
        // into the node's config afterwards.
        var wf = SaveListed("Log a row", Node(WorkflowNodeType.TriggerManual, new WorkflowNodeConfig()), sheetNode,
            Node(WorkflowNodeType.EndSimple, new WorkflowNodeConfig()));
        var sheet = sheets.CreateSheet(wf.Id, "Run log", [who, note]);
        // sheetNode is the same object held in wf.Nodes, since ToList copies references, so
        // setting the id here and calling Update persists it.
        sheetNode.Config.DataSheetId = sheet.Id;
        Assert.True(Service<WorkflowStore>().Update(wf));

        // Reloaded so the host runs the updated definition that carries the sheet id.
        container.Host.LoadWorkflows();
        container.Host.SelectWorkflow(container.Host.Workflows.Single(w => w.Id == wf.Id));
        var outcome = await container.RunSelectedOnceAsync();

        Assert.True(outcome.Ok, outcome.FailureMessage);
        // The run should add exactly one row holding the configured note text.
        var row = Assert.Single(sheets.LoadSheet(wf.Id, sheet.Id)!.Rows);
        Assert.Equal("logged by the run", row.Cells[note.Id]);
        // The successful run is also counted in the stored stats.
        Assert.Equal(1, Service<WorkflowStore>().Fetch(wf.Id)!.SuccessCount);
        // The run's node visits are what the editor's debug panel lists.
        Assert.Contains(WorkflowDebugLogStore.Shared.Entries.ToList(), e => e.NodeId == sheetNode.Id && e.Phase == "toolExecution");
    }

    [AvaloniaFact]
    public async Task Chat_resources_answer_from_the_linked_mailbox_and_the_workflow_sheets()
    {
        await LinkAnnAsync();
        var registry = Service<Lanrera.Windows.WorkflowEngine.Mcp.McpToolRegistry>();
        // Calls the read_resource tool and serializes its data to JSON so the checks can search
        // the text.
        async Task<string> Read(string uri)
        {
            var result = await registry.ExecuteAsync("read_resource", new Dictionary<string, object> { ["uri"] = uri });
            Assert.True(result.Success, result.Error);
            return System.Text.Json.JsonSerializer.Serialize(result.Data);
        }

        Assert.Contains(Ann, await Read("lanrera://accounts"));
        // A mail of its own, whatever ran before: the mailbox's sync brings it into the store the resource reads.
        await SendFromBenAsync("Listed by the resource");
        // Polls until the recent-emails resource no longer serializes with "count":0, which
        // happens once sync has stored at least one mail.
        await EventuallyAsync(async () => (await Read("lanrera://emails/recent")).Contains("\"count\":0") ? null : "listed");
        var wf = SaveListed("Sheets resource", Node(WorkflowNodeType.TriggerManual, new WorkflowNodeConfig()),
            Node(WorkflowNodeType.EndSimple, new WorkflowNodeConfig()));
        Service<WorkflowDataSheetStore>().CreateSheet(wf.Id, "Resource sheet", [new DataSheetColumn { Name = "Who" }]);
        // The sheet created just above must appear in this workflow's sheets resource.
        Assert.Contains("Resource sheet", await Read($"lanrera://workflow/{wf.Id}/sheets"));
    }

    [AvaloniaFact]
    public async Task Chat_sheet_tools_add_edit_and_delete_rows_and_columns()
    {
        await LinkAnnAsync();
        var registry = Service<Lanrera.Windows.WorkflowEngine.Mcp.McpToolRegistry>();
        var sheets = Service<WorkflowDataSheetStore>();
        var wf = SaveListed("Sheet edits", Node(WorkflowNodeType.TriggerManual, new WorkflowNodeConfig()),
            Node(WorkflowNodeType.EndSimple, new WorkflowNodeConfig()));
        var sheet = sheets.CreateSheet(wf.Id, "Suppliers", [new DataSheetColumn { Name = "Name" }]);
        // Every tool call is aimed at this test's workflow and sheet by adding both ids to the
        // arguments; the result's data is cast to a dictionary so fields such as row_id can be
        // read.
        async Task<Dictionary<string, object?>> Call(string tool, Dictionary<string, object> args)
        {
            args["workflow_id"] = wf.Id;
            args["sheet_id"] = sheet.Id;
            var result = await registry.ExecuteAsync(tool, args);
            Assert.True(result.Success, result.Error);
            return (Dictionary<string, object?>)result.Data!;
        }

        await Call("add_sheet_column", new() { ["column_name"] = "City" });
        // Row data is keyed by column name here, unlike node row data, which is keyed by column
        // id; the tool returns the new row's id.
        var rowId = (string)(await Call("add_sheet_row", new() { ["data"] = new Dictionary<string, object> { ["Name"] = "Acme", ["City"] = "Seoul" } }))["row_id"]!;
        // Only City is passed, so the update changes that cell alone.
        await Call("update_sheet_row", new() { ["row_id"] = rowId, ["data"] = new Dictionary<string, object> { ["City"] = "Busan" } });
        var loaded = sheets.LoadSheet(wf.Id, sheet.Id)!;
        // City's cell is read through its column id, found by name on the reloaded sheet.
        Assert.Equal("Busan", Assert.Single(loaded.Rows).Cells[loaded.Columns.Single(c => c.Name == "City").Id]);

        // Columns are removed by name, rows by a list of ids.
        await Call("remove_sheet_column", new() { ["column"] = "City" });
        await Call("delete_sheet_row", new() { ["row_ids"] = new[] { rowId } });
        loaded = sheets.LoadSheet(wf.Id, sheet.Id)!;
        // After both removals only the original Name column remains and the sheet has no rows.
        Assert.Equal(["Name"], loaded.Columns.Select(c => c.Name));
        Assert.Empty(loaded.Rows);
    }

    [AvaloniaFact]
    public async Task An_approval_node_asks_and_approving_or_refusing_takes_its_branch()
    {
        await LinkAnnAsync();
        var sheets = Service<WorkflowDataSheetStore>();
        var container = Service<WorkflowContainerViewModel>();
        var approvals = Service<WorkflowApprovalManager>();
        var outcome = new DataSheetColumn { Name = "Outcome" };
        // Builds a sheet-writing node that adds one row with the given text in the Outcome column.
        WorkflowNode Row(string text) => Node(WorkflowNodeType.ActionDataSheet, new WorkflowNodeConfig
        {
            DataSheetNodeRole = DataSheetNodeRole.Standard, DataSheetMode = DataSheetMode.Write,
            DataSheetWriteMode = DataSheetWriteMode.AddRow, DataSheetRowData = new() { [outcome.Id] = text },
        });
        var approval = Node(WorkflowNodeType.ActionHumanApproval, new WorkflowNodeConfig { ApprovalMode = HumanApprovalMode.AiProposal });
        var (approved, refused) = (Row("approved"), Row("refused"));
        // Chain: manual trigger, the compose node from WorkflowCoreTests, then the approval node;
        // both branches are wired on below.
        var wf = SaveListed("Ask first", Node(WorkflowNodeType.TriggerManual, new WorkflowNodeConfig()), WorkflowCoreTests.ManualCompose(), approval);
        var sheet = sheets.CreateSheet(wf.Id, "Decisions", [outcome]);
        // One chained assignment points both branch nodes at the same sheet.
        approved.Config.DataSheetId = refused.Config.DataSheetId = sheet.Id;
        wf.Nodes.AddRange([approved, refused]);
        // Output 0 of the approval node leads to the "approved" row and output 1 to the "refused"
        // row.
        wf.Connections.Add(new WorkflowConnection { FromNodeId = approval.Id, ToNodeId = approved.Id, FromOutputIndex = 0 });
        wf.Connections.Add(new WorkflowConnection { FromNodeId = approval.Id, ToNodeId = refused.Id, FromOutputIndex = 1 });
        Assert.True(Service<WorkflowStore>().Update(wf));
        container.Host.LoadWorkflows();
        container.Host.SelectWorkflow(container.Host.Workflows.Single(w => w.Id == wf.Id));

        // Two runs: the first is approved and the second refused, so each branch should write one
        // row.
        foreach (var approve in new[] { true, false })
        {
            await container.RunSelectedOnceAsync();
            // Waits for this workflow's pending approval to appear before deciding it.
            var pending = await EventuallyAsync(() => Task.FromResult(approvals.PendingApprovals.FirstOrDefault(a => a.WorkflowId == wf.Id)));
            Assert.True((await approvals.DecideAsync(pending.Id, approve)).Handled);
        }

        var rows = await EventuallyAsync(() => Task.FromResult(sheets.LoadSheet(wf.Id, sheet.Id)!.Rows is { Count: 2 } r ? r : null));
        // Sorted, so the check holds whichever branch finished first.
        Assert.Equal(["approved", "refused"], rows.Select(r => r.Cells[outcome.Id]).Order());
    }

    [AvaloniaFact]
    public async Task Approving_a_draft_review_reads_the_review_draft_and_the_run_goes_on()
    {
        await LinkAnnAsync();
        var sheets = Service<WorkflowDataSheetStore>();
        var container = Service<WorkflowContainerViewModel>();
        var outcome = new DataSheetColumn { Name = "Outcome" };
        // Draft-review mode, with the account that holds the draft and the recipient it is
        // addressed to.
        var review = Node(WorkflowNodeType.ActionHumanApproval, new WorkflowNodeConfig
            { ApprovalMode = HumanApprovalMode.DraftReview, DraftAccountEmail = Ann, RecipientEmails = [Ben] });
        var approved = Node(WorkflowNodeType.ActionDataSheet, new WorkflowNodeConfig
        {
            DataSheetNodeRole = DataSheetNodeRole.Standard, DataSheetMode = DataSheetMode.Write,
            DataSheetWriteMode = DataSheetWriteMode.AddRow, DataSheetRowData = new() { [outcome.Id] = "sent on" },
        });
        // The approved branch is left out at first because its sheet needs the workflow id, which
        // exists only after Create.
        var wf = new WorkflowDefinition { Name = "Review first", Nodes = [Node(WorkflowNodeType.TriggerManual, new WorkflowNodeConfig()), WorkflowCoreTests.ManualCompose(), review] };
        for (var i = 0; i + 1 < wf.Nodes.Count; i++)
            wf.Connections.Add(new WorkflowConnection { FromNodeId = wf.Nodes[i].Id, ToNodeId = wf.Nodes[i + 1].Id });
        // The store takes writes once the sign-in has opened the account's file.
        await EventuallyAsync(() => Task.FromResult(Service<WorkflowStore>().Create(wf) ? wf : null));
        approved.Config.DataSheetId = sheets.CreateSheet(wf.Id, "Decisions", [outcome]).Id;
        wf.Nodes.Add(approved);
        // Only output 0, the approved branch, is wired; approval should resume the run into it.
        wf.Connections.Add(new WorkflowConnection { FromNodeId = review.Id, ToNodeId = approved.Id, FromOutputIndex = 0 });
        Assert.True(Service<WorkflowStore>().Update(wf));
        container.Host.LoadWorkflows();
        container.Host.SelectWorkflow(container.Host.Workflows.Single(w => w.Id == wf.Id));

        await container.RunSelectedOnceAsync();
        // The run is expected to stop at the review and leave exactly one suspended checkpoint for
        // this workflow.
        var held = Assert.Single(Service<WorkflowCheckpointManager>().LoadAllSuspended(), c => c.WorkflowId == wf.Id);
        // The pending approval's id is the held run's RunId, which DecideAsync takes below.
        await EventuallyAsync(() => Task.FromResult(Service<WorkflowApprovalManager>().PendingApprovals.FirstOrDefault(p => p.Id == held.RunId)));
        Assert.True((await Service<WorkflowApprovalManager>().DecideAsync(held.RunId, approved: true)).Handled);

        // The row written by the approved branch shows the run went on past the review.
        var rows = await EventuallyAsync(() => Task.FromResult(sheets.LoadSheet(wf.Id, approved.Config.DataSheetId!)!.Rows is { Count: 1 } r ? r : null));
        Assert.Equal("sent on", rows[0].Cells[outcome.Id]);
    }

    [AvaloniaFact]
    public async Task Approving_an_edited_review_draft_sends_the_draft_as_edited()
    {
        await LinkAnnAsync();
        var container = Service<WorkflowContainerViewModel>();
        var approvals = Service<WorkflowApprovalManager>();
        var review = Node(WorkflowNodeType.ActionHumanApproval, new WorkflowNodeConfig
            { ApprovalMode = HumanApprovalMode.DraftReview, DraftAccountEmail = Ann, RecipientEmails = [Ben] });
        // Chain: manual trigger, compose, draft review, bulk mail from Ann, end.
        var wf = new WorkflowDefinition { Name = "Review then send", Nodes = [Node(WorkflowNodeType.TriggerManual, new WorkflowNodeConfig()),
            WorkflowCoreTests.ManualCompose(), review, Node(WorkflowNodeType.ActionBulkMail, new WorkflowNodeConfig { DraftAccountEmail = Ann }), Node(WorkflowNodeType.EndSimple, new WorkflowNodeConfig())] };
        for (var i = 0; i + 1 < wf.Nodes.Count; i++)
            wf.Connections.Add(new WorkflowConnection { FromNodeId = wf.Nodes[i].Id, ToNodeId = wf.Nodes[i + 1].Id });
        await EventuallyAsync(() => Task.FromResult(Service<WorkflowStore>().Create(wf) ? wf : null));
        container.Host.LoadWorkflows();
        container.Host.SelectWorkflow(container.Host.Workflows.Single(w => w.Id == wf.Id));
        // Created before the try so the using disposes it; it connects only after approval, as
        // Ben.
        using var imap = new ImapClient();
        try
        {
            await container.RunSelectedOnceAsync();
            var held = Assert.Single(Service<WorkflowCheckpointManager>().LoadAllSuspended(), c => c.WorkflowId == wf.Id);
            var card = await EventuallyAsync(() => Task.FromResult(approvals.PendingApprovals.FirstOrDefault(p => p.Id == held.RunId)));

            // The user edits the review draft and saves it, as the draft editor does: the draft is saved anew and the hold follows it.
            var subject = "Edited reply " + Guid.NewGuid().ToString("N")[..8];
            var edited = new MimeMessage { Subject = subject, Body = new TextPart("html") { Text = "<p>Edited before approval</p>" } };
            edited.From.Add(MailboxAddress.Parse(Ann));
            edited.To.Add(MailboxAddress.Parse(Ben));
            var drafts = Service<Lanrera.Windows.EmailLogic.DraftComposer>();
            // The card's DraftRow is used when set, otherwise its DraftId.
            var oldId = card.DraftRow ?? card.DraftId!;
            // Saved in place of the old draft; the returned id names the replacement.
            var newId = await drafts.SaveDraftAsync(Ann, "localhost", 993, edited, replaceDraftId: oldId);
            // Points the pending review at the replacement draft and its local row, so approval
            // sends the edited version.
            approvals.FollowReviewDraft(Ann, oldId, newId, drafts.LocalRowIdFor(newId));
            Assert.True((await approvals.DecideAsync(held.RunId, approved: true)).Handled);

            await imap.ConnectAsync("localhost", 993, MailKit.Security.SecureSocketOptions.SslOnConnect);
            await imap.AuthenticateAsync(Ben, BenPassword);
            // The unique subject exists only in the edited draft, so finding it in Ben's inbox
            // shows the edit was what went out.
            await EventuallyAsync(async () => (await FindAsync(imap.Inbox, subject)) is { Count: > 0 } found ? found : null);
        }
        finally
        {
            Service<WorkflowStore>().Delete(wf.Id);
        }
    }

    /// <summary>
    /// A plain Fact: no headless session or mail server is needed for port pairing.
    /// </summary>
    [Fact]
    public void A_drag_from_an_output_port_to_an_input_port_connects_the_two_nodes()
    {
        var trigger = Node(WorkflowNodeType.TriggerManual, new WorkflowNodeConfig());
        var end = Node(WorkflowNodeType.EndSimple, new WorkflowNodeConfig());
        var nodes = new[] { trigger, end };
        var output = new Lanrera.Windows.Views.Workflow.Model.WorkflowCanvasPort(trigger.Id, Lanrera.Windows.Views.Workflow.Model.WorkflowPortKind.MainOutput);
        var input = new Lanrera.Windows.Views.Workflow.Model.WorkflowCanvasPort(end.Id, Lanrera.Windows.Views.Workflow.Model.WorkflowPortKind.MainInput);
        // Tried in both drag directions; each must resolve the trigger as source and the end node
        // as destination.
        foreach (var (a, b) in new[] { (output, input), (input, output) })
        {
            // Node ids are resolved through the local array; the assertion below dereferences the
            // result without a null check.
            var pair = PortPairResolveTool.Resolve(a, b, id => nodes.FirstOrDefault(n => n.Id == id))!;
            Assert.Equal((trigger.Id, end.Id), (pair.SourceNodeId, pair.DestNodeId));
        }
    }
}
