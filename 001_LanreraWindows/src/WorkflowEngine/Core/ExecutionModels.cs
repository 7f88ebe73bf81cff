/*
 * Shared execution vocabulary: AI check and run reason strings, error severities, the executor
 * contract that turns a node and its context into a result, a self-typed output-key interface, and
 * an aggregate mutator delegate.
 */
namespace Lanrera.Windows.WorkflowEngine.Core;

public static class AiCheckResult
{
    public const string Pass = "pass";
    public const string Fail = "fail";
    public const string Skip = "skip";
}

public enum NodeErrorSeverity
{
    Info, Warning, Error
}

public static class NodeRunReason
{
    public const string BudgetExhausted = "budget_exhausted";
    public const string NodeTimeout = "node_timeout";
    public const string Cancelled = "cancelled";
    public const string QuotaReached = "quota_reached";
    public const string NoSeeds = "no_seeds";
    public const string NoContent = "no_content";
    public const string FetchFailed = "fetch_failed";
    public const string SearchTimeout = "search_timeout";
    public const string ColumnExtractFailed = "column_extract_failed";
}

public interface INodeExecutor
{
    Task<NodeExecutionResult> ExecuteAsync(WorkflowNode node, WorkflowExecutionContext context, CancellationToken ct = default);
}

public interface INodeToolOutputKeys<TSelf> where TSelf : INodeToolOutputKeys<TSelf>
{
    /// <summary>
    /// Declared static abstract, so generic code can read TSelf.PublicOutputKeys without an
    /// instance.
    /// </summary>
    static abstract IReadOnlySet<string> PublicOutputKeys { get; }
}

/// <summary>
/// Passed by ref, so the mutator can change or replace the caller's variable itself.
/// </summary>
public delegate void NodeAggregateMutator(ref NodeAggregate agg);
