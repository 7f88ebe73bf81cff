/*
 * Tests the engine pieces that act once a run is under way: approval holds, mail-triggered
 * dispatch, the public-only HTTP guard and CSV target lookup. The approval and trigger tests build
 * an orchestrator whose AI client is the SilentAi proxy, run a small chained workflow, then watch
 * the approval manager or the EventBus for the outcome. TempRoot gives a fresh folder on every
 * call.
 */
using System.Net;
using System.Reflection;
using Lanrera.Windows.Core;
using Lanrera.Windows.WorkflowEngine;
using Lanrera.Windows.WorkflowEngine.Config;
using Lanrera.Windows.WorkflowEngine.Core;
using Lanrera.Windows.WorkflowEngine.Executors;
using Lanrera.Windows.WorkflowEngine.Mcp;
using Lanrera.Windows.WorkflowEngine.Tools.Comm;
using Xunit;

namespace Lanrera.Tests;

public class WorkflowApprovalAndTriggerTests
{
    private static string TempRoot() => Path.Combine(Path.GetTempPath(), "lanrera-p5-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Checkpoints are optional. The approval test passes a checkpoint manager so that a suspended
    /// run can be stored and later resumed.
    /// </summary>
    private static WorkflowOrchestrator Orchestrator(EventBus bus, WorkflowCheckpointManager? checkpoints = null) =>
        new(new NodeExecutorRegistry(new WorkflowEngineServices(DispatchProxy.Create<IWorkflowAiClient, WorkflowCoreTests.SilentAi>())),
            bus, checkpoints);

    [Fact]
    public async Task Approval_hold_is_queued_and_the_decision_resumes_the_run()
    {
        var bus = new EventBus();
        var checkpoints = new WorkflowCheckpointManager(new AppPaths(TempRoot()));
        var orchestrator = Orchestrator(bus, checkpoints);
        // The approval node uses AiProposal mode. Its output 0 leads to the approved end and
        // output 1 to the rejected end, as wired below.
        var approval = WorkflowCoreTests.Node(WorkflowNodeType.ActionHumanApproval,
            new WorkflowNodeConfig { ApprovalMode = HumanApprovalMode.AiProposal });
        var approvedEnd = WorkflowCoreTests.Node(WorkflowNodeType.EndSimple);
        var rejectedEnd = WorkflowCoreTests.Node(WorkflowNodeType.EndSimple);
        var wf = WorkflowCoreTests.Chain(WorkflowCoreTests.Node(WorkflowNodeType.TriggerManual), WorkflowCoreTests.ManualCompose(), approval);
        wf.Nodes.AddRange([approvedEnd, rejectedEnd]);
        wf.Connections.Add(new WorkflowConnection { FromNodeId = approval.Id, ToNodeId = approvedEnd.Id, FromOutputIndex = 0 });
        wf.Connections.Add(new WorkflowConnection { FromNodeId = approval.Id, ToNodeId = rejectedEnd.Id, FromOutputIndex = 1 });

        // The workflow lookup returns this workflow for any id. Every other callback answers null,
        // an empty list or a completed task, so every outside lookup comes back empty.
        var manager = new WorkflowApprovalManager(orchestrator, checkpoints, id => Task.FromResult<WorkflowDefinition?>(wf), bus,
            _ => Task.FromResult<string?>(null), (_, _) => Task.CompletedTask, (_, _) => Task.CompletedTask, null,
            (_, _, _) => Task.FromResult<EmailEntitySnapshot?>(null),
            () => Task.FromResult<IReadOnlyCollection<string>>(Array.Empty<string>()));

        await orchestrator.ExecuteAsync(wf, EmailEntitySnapshot.Empty, "manual");
        // The hold is registered asynchronously. The loop polls up to 50 times at 20 ms, about one
        // second, before the test expects exactly one pending approval.
        for (var i = 0; i < 50 && manager.PendingApprovals.Count == 0; i++) await Task.Delay(20);
        var pending = Assert.Single(manager.PendingApprovals);
        Assert.True(manager.AwaitsDecision(pending.Id));

        // An approved draft that cannot be read again is not sent: the hold stays.
        Assert.True(checkpoints.UpdateSuspendedValue(pending.Id, "draft_id", WorkflowDataValue.String("d1")));
        await Assert.ThrowsAsync<ApprovalDraftUnavailableException>(() => manager.DecideAsync(pending.Id, approved: true));
        Assert.True(manager.AwaitsDecision(pending.Id));

        // Rejecting still succeeds with the unreadable draft id set. It clears the pending list
        // and deletes the stored checkpoint.
        var decision = await manager.DecideAsync(pending.Id, approved: false);
        Assert.True(decision.Handled);
        Assert.Empty(manager.PendingApprovals);
        Assert.Null(checkpoints.LoadSuspended(pending.Id));
        Assert.False((await manager.DecideAsync(pending.Id, approved: true)).Handled); // decided once only
    }

    [Fact]
    public async Task Arriving_mail_starts_only_the_workflow_whose_trigger_matches()
    {
        var bus = new EventBus();
        var wf = WorkflowCoreTests.Chain(
            WorkflowCoreTests.Node(WorkflowNodeType.TriggerEmailAddress, new WorkflowNodeConfig { TargetEmails = ["boss@x.com"] }),
            WorkflowCoreTests.ManualCompose(), WorkflowCoreTests.Node(WorkflowNodeType.EndSimple));
        var mails = new[]
        {
            new EmailEntitySnapshot { Id = "m1", AccountEmail = "me@x.com", Email = "boss@x.com", Timestamp = DateTime.UtcNow },
            new EmailEntitySnapshot { Id = "m2", AccountEmail = "me@x.com", Email = "stranger@y.com", Timestamp = DateTime.UtcNow },
        };
        // The dispatcher gets the workflow list, a mail loader that returns only the snapshots
        // whose ids were reported, and the account list to watch.
        var dispatcher = new WorkflowTriggerDispatcher(Orchestrator(bus), new WorkflowSessionManager(TempRoot()),
            () => Task.FromResult<IReadOnlyList<WorkflowDefinition>>([wf]),
            ids => Task.FromResult<IReadOnlyList<EmailEntitySnapshot>>(mails.Where(m => ids.Contains(m.Id)).ToList()),
            () => ["me@x.com"]);
        var ran = new List<string>();
        var first = new TaskCompletionSource();
        // Completions can arrive from other threads, so the list is locked. The first completion
        // releases the wait.
        bus.On<WorkflowExecutionCompleted>().Subscribe(e => { lock (ran) ran.Add(e.EmailId); first.TrySetResult(); });

        dispatcher.StartListening(bus);
        // Changes are reported first and then flushed, so both header inserts reach the dispatcher
        // at this point.
        bus.ReportEmailChanges("me@x.com", [(EmailChangeKind.HeaderInserted, "m1"), (EmailChangeKind.HeaderInserted, "m2")]);
        bus.FlushEmailChanges();
        await first.Task.WaitAsync(TimeSpan.FromSeconds(10));
        // Runs are stopped before the list is read. Only m1's sender matches the trigger's target
        // address.
        await dispatcher.StopRunsForLogoutAsync();
        Assert.Equal(new[] { "m1" }, ran);
    }

    [Fact]
    public async Task Public_only_request_refuses_a_loopback_target()
    {
        // With PublicOnly set, the fetch rejects a loopback host and carries the reason on the
        // exception.
        var ex = await Assert.ThrowsAsync<PublicAddressBlockedException>(() =>
            HTTPTool.FetchAsync(new HTTPTool.Request(new Uri("http://localhost:9/")) { PublicOnly = true }, CancellationToken.None));
        Assert.Equal("loopback", ex.Reason);
    }

    [Fact]
    public void Csv_target_is_ready_for_one_match_and_asks_for_a_choice_among_several()
    {
        // The two CSV files share the "leads" stem. A name without extension that fits one file is
        // Ready, one that fits both asks for a choice with both as candidates, and one that fits
        // neither is NotFound.
        var dir = Directory.CreateDirectory(TempRoot()).FullName;
        File.WriteAllText(Path.Combine(dir, "leads-2024.csv"), "a");
        File.WriteAllText(Path.Combine(dir, "leads-2025.csv"), "b");
        var sandbox = new OpenSandbox();
        Assert.Equal(CsvReadTargetKind.Ready, CsvReadTargetResolveTool.Resolve(sandbox, Path.Combine(dir, "leads-2025")).Kind);
        var many = CsvReadTargetResolveTool.Resolve(sandbox, Path.Combine(dir, "leads"));
        Assert.Equal(CsvReadTargetKind.NeedSelection, many.Kind);
        Assert.Equal(2, many.Candidates.Count);
        Assert.Equal(CsvReadTargetKind.NotFound, CsvReadTargetResolveTool.Resolve(sandbox, Path.Combine(dir, "none")).Kind);
    }

    /// <summary>
    /// This sandbox passes every path through unchanged and approves it as its full path, so only
    /// the resolver's matching is under test.
    /// </summary>
    private sealed class OpenSandbox : IMcpPathSandbox
    {
        public string? ResolvedPath(string? rawPath) => rawPath;
        public McpPathValidation Validate(string path) => McpPathValidation.Ok(Path.GetFullPath(path));
    }
}
