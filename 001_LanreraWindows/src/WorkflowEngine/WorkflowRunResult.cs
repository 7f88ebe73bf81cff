/*
 * Represents a run's outcome as either Success with its execution context or Failure with its
 * exception, each carrying the run id.
 */
using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Windows.WorkflowEngine;

public abstract record WorkflowRunResult
{
    public sealed record Success(
        string RunId,
        WorkflowExecutionContext Context
    ) : WorkflowRunResult;

    public sealed record Failure(
        string RunId,
        Exception Error
    ) : WorkflowRunResult;
}
