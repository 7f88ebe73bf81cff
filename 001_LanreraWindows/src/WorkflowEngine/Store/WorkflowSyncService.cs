using Lanrera.Windows.WorkflowEngine.Core;
using Serilog;

namespace Lanrera.Windows.WorkflowEngine.Store;

/// <summary>
/// Stand-in for the workflow server sync: this build has no workflow server, so nothing is uploaded or
/// downloaded; workflows stay in the local account store. The calls complete and leave the local
/// sync queue (<see cref="WorkflowSyncQueue"/>) as it is.
/// </summary>
public sealed class WorkflowSyncService
{
    /// <summary>The definition JSON the sync would send: the graph serializer's output of the workflow.</summary>
    public static string OutgoingDefinitionJson(WorkflowGraphSerializer serializer, WorkflowDefinition workflow, out bool hadNativeEnvelope)
    {
        hadNativeEnvelope = WorkflowGraphSerializer.HasNativeEnvelope(workflow);
        return serializer.Serialize(workflow);
    }

    /// <summary>Start-up: there is no server to connect to, so nothing is started.</summary>
    public void EnsureStarted() => Log.Debug("[WorkflowSync] no workflow server in this build — sync not started");

    public Task RetryPendingAsync()
    {
        Log.Debug("[WorkflowSync] no workflow server in this build — pending uploads stay local");
        return Task.CompletedTask;
    }

    public Task MigrateExistingWorkflowsToServerIfNeededAsync()
    {
        Log.Debug("[WorkflowSync] no workflow server in this build — migration skipped");
        return Task.CompletedTask;
    }

    public Task FlushBeforeHardLogoutAsync()
    {
        Log.Debug("[WorkflowSync] no workflow server in this build — nothing to flush");
        return Task.CompletedTask;
    }
}
